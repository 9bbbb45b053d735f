/*
 * Shared static utilities for the mail service: reading app settings (missing keys read as ""),
 * loading the connection string from a separate XML config file, optional debug logging to a fixed
 * file, encoding subjects as GB2312 Base64 encoded-words, renaming attachment extensions the web
 * server would run, and recovering a ticket number from a subject tag.
 */
using System;
using System.Text;
using System.Configuration;
using System.Xml;
using System.Data;
using System.Data.SqlClient;

//
//全局的工具类
//
public class Helper
{
    //写文件日志
    public static void WriteLog(string msg)
    {
        //没有开启调试就不写
        if (ConfigurationSettings.AppSettings["isdebug"].ToString() == "0")
        {
            return;
        }
        // The isdebug key must exist, since that check runs outside this try. Any failure while
        // appending, such as a missing folder, is swallowed.
        try
        {
            string path = @"C:\helpdesk_service\log.txt";
            System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Append);
            System.IO.StreamWriter sw = new System.IO.StreamWriter(fs);
            sw.WriteLine("****************************************************************");
            sw.WriteLine("日期:" + DateTime.Now);
            sw.WriteLine("日志：" + msg);
            sw.WriteLine("****************************************************************");
            sw.Close();
        }
        catch { }
    }     

    
    /// <summary>
    /// 读取配置文件，如果不存在，返回为空,存在就返回
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public static string GetWebconfig(string key)
    {    
        object obj=ConfigurationSettings.AppSettings[key];
        if (obj==null)
            return "";
        return obj.ToString();
    }
    /// <summary>
    /// 把标题加密为在邮件客户端显示中文的方式
    /// </summary>
    /// <param name="mailTitle"></param>
    /// <returns></returns>
    public static string  FormatMailTitle(string mailTitle)
    {
        StringBuilder sb = new StringBuilder();
        // Forms an RFC 2047 encoded-word with charset GB2312 and B encoding, so "Hi" becomes
        // =?GB2312?B?SGk=?=.
        sb.Append("=?GB2312?B?");
        sb.Append(ToBase64(mailTitle));
        sb.Append("?=");

        return sb.ToString() ;
    }
    public static string ToBase64(string instr)
    {
        byte[] buf = Encoding.GetEncoding("GB2312").GetBytes(instr);
        return Convert.ToBase64String(buf);
    }

    /// <summary>
    /// 获取一个文件的后缀
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static string GetExt(string path)
    {
        // Lower-casing makes the list check case-insensitive: "Report.ASPX" gives ".aspx", which
        // then becomes ".aspx.txt". A name without an extension gives "".
        string ext = System.IO.Path.GetExtension(path).ToLower();
        //网站会执行的后缀，加上 .txt 保存
        if (Array.IndexOf(new string[] { ".aspx", ".ashx", ".asp", ".asmx", ".axd", ".svc", ".cshtml", ".vbhtml", ".asa", ".cer", ".cdx", ".shtml", ".shtm", ".stm", ".php", ".jsp" }, ext) >= 0)
        {
            ext = ext + ".txt";
        }
        return ext;
    }



    public static string GetApp(string url)
    {
        // Takes the text after the last "/". A URL ending in "/" gives "", and one without any "/"
        // is returned whole because LastIndexOf yields -1.
        return url.Substring(url.LastIndexOf("/") + 1);
    }

    #region 从webconfig读取数据库连接字符串
    /// <summary>
    /// Returns the connectionString of the first add element under configuration/connectionStrings
    /// whose name equals "connectionstring" ignoring case, else "". Each add element needs a name
    /// attribute.
    /// </summary>
    public static string GetConn(string FileName)
    {
        XmlDocument conndoc = new XmlDocument();

        conndoc.Load(FileName);
        foreach (XmlNode n in conndoc["configuration"]["connectionStrings"].ChildNodes)
        {
            if (n.Name == "add")
            {
                if (n.Attributes["name"].Value.ToLower() == "connectionstring")
                {
                    return n.Attributes["connectionString"].Value;
                }
            }
        }
        return "";
    }
    #endregion


    /// <summary>
    /// Only the text before the first 】 is examined: "Re:【TicketID:57】Printer" becomes
    /// "Re:【TicketID:57", then "TicketID:57", then "57". A missing tag, or a parse that throws,
    /// yields "0".
    /// </summary>
    public static string GetIdByTitle(string title)
    {
        try
        {
            if (title.Contains("【TicketID:") && title.Contains("】"))
            {
                string[] strArr = title.Split('】');
                string str = strArr[0];
                if (str.Contains("【TicketID"))
                {
                    return str.Split('【')[1].Split(':')[1];
                }
            }
        }
        catch
        {
            return "0";
        }
        return "0";
    }
}
