/*
 * Polls a POP3 mailbox and turns each recent message into a new helpdesk ticket or a reply to an
 * existing one, then sends notices over SMTP. GetEmail connects using app settings and takes up to
 * a configured number of the highest-numbered messages, newest-first or oldest-first. It passes
 * each one to ProcessEmail and logs any that throw; afterwards CloseTicket may mark stale tickets
 * solved. ProcessEmail skips mail older than the cutoff, saves attachments and looks the sender up
 * in users_users. It then inserts into helpdesk_lists or helplist_reply, depending on whether the
 * subject carries a ticket tag. Sendmail sends every notice, with FormatEmail cleaning the address
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using OpenPop.Pop3;
using System.Configuration;
using OpenPop.Mime;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using System.Net.Mail;
using System.Net;

namespace Book.BLL
{
    public class MOService
    {
        public MOService()
        { }
        /// <summary>
        /// basicTime is the reference moment; mail sent more than monitor_interval minutes (10 if
        /// unset) before it is skipped. The timezone, every_time_fetch_max_count and pop_port
        /// settings must be integers, and mail_order_desc must exist, or this throws before any
        /// mail is read.
        /// </summary>
        public static void GetEmail(DateTime basicTime)
        {
           

        #region 邮件接受5步骤
        //1. 实例化对象。
        //2. 连接到服务器。
        //3. 身份验证连接。
        //4. 摄取报头和消息。
        //5.断开到服务器的连接

        #endregion
            int count = 0;
            //读取邮件收取参数
            string monitorInterval = Helper.GetWebconfig("monitor_interval");
            string popUsername = Helper.GetWebconfig("username");
            string popPassword = Helper.GetWebconfig("password");
            string mail = Helper.GetWebconfig("mail");
            string friendlyName = Helper.GetWebconfig("friendlyname");

            string pop = Helper.GetWebconfig("pop");
            string pop_port = Helper.GetWebconfig("pop_port");
            bool pop_use_ssl = Helper.GetWebconfig("pop_use_ssl") == "1";
            int timezone = int.Parse(Helper.GetWebconfig("timezone"));
            //一次最多处理的邮件数量
            int max_process_count = int.Parse(Helper.GetWebconfig("every_time_fetch_max_count"));

            string Title_Prex = Helper.GetWebconfig("prex");           
            

            //收邮件处理时间基准和间隔时间
            if (monitorInterval != "")
            {
                // For example, basicTime 10:00 and monitor_interval 15 give a cutoff of 09:45.
                basicTime = basicTime.AddMinutes(-int.Parse(monitorInterval));
            }
            else
                basicTime = basicTime.AddMinutes(-10);
            
            //执行邮件收取
            using (Pop3Client client = new Pop3Client())
            {
                //连接邮件服务器
                client.Connect(pop, int.Parse(pop_port), pop_use_ssl);
                //用户名密码
                client.Authenticate(popUsername, popPassword);

               
                #region //获取超过规定条数之前的邮件
                //获取邮箱邮件总数，每次最多收取配置的数量，以防发生收件过载现象
                var allEmails = client.GetMessageCount();

                List<Message> msgs;

                // Caps the batch: 250 messages with a cap of 100 give count 100, while 40 messages
                // give count 40.
                if (allEmails > max_process_count)
                {
                    msgs = new List<Message>(max_process_count);
                    count = max_process_count;
                }
                else
                {
                    msgs = new List<Message>(allEmails);
                    count = allEmails;
                }

                //控制已处理的条数
                int k = 0;
                #region ~ 从最近的一条
                //从最近的邮件往最早的邮件获取
                if (ConfigurationSettings.AppSettings["mail_order_desc"].ToString() == "1")
                {
                    //allEmails表示最近的一封邮件，从allEmails往1收取
                    for (int index = allEmails; k < count; index--)
                    {
                        try
                        {
                            // POP message numbers run from 1 to allEmails. This loop walks down
                            // from allEmails for count steps, so 250 messages with count 100 visit
                            // 250 down to 151.
                            ProcessEmail(client.GetMessage(index), basicTime, Title_Prex);
                        }
                        catch (Exception ex) 
                        {
                        

                            // Fetch or processing failures are logged and k still advances, so one
                            // bad message never ends the batch early.
                            Helper.WriteLog(ex.ToString());
                        }
                        k++;
                    }
                }
                #endregion
                #region ~ 从最早的一条
                else
                    //从要收取的count封里最早的一封开始
                    for (int index = allEmails - count + 1; k < count; index++)
                    {
                        try
                        {
                            // Starts at allEmails-count+1 to cover the same messages in ascending
                            // order (151 to 250 in the example above). An empty mailbox gives
                            // count 0 and no iterations.
                            ProcessEmail(client.GetMessage(index), basicTime, Title_Prex);
                        }
                        catch (Exception ex) 
                        {
                       

                            Helper.WriteLog(ex.ToString());
                        }
                        k++;
                    }
                #endregion

                #endregion //获取超过规定条数之前的邮件

                
                //取完数据就断开和邮件服务器的链接
                client.Disconnect();
            }
            //检测是不是超过规定时间了，没处理的邮件需要重置问题状态
            CloseTicket();
        }

        /// <summary>

        /// 按照邮件时间，发件人，邮件标题进行邮件的过滤和邮件入库
        /// </summary>
        /// <param name="msg">邮件对象</param>
        /// <param name="baseTime">基准时间</param>
        /// <param name="prex">标题前缀</param>
        public static void ProcessEmail(Message msg,DateTime baseTime, string prex)
        {
            // The timezone setting is re-read for each message and shifts DateSent by whole hours
            // before the comparison with baseTime. For example, DateSent 01:30 with timezone 8
            // becomes 09:30, which is kept if the cutoff is 09:00. This shifted time is also
            // logged and stored as the creation or reply date.
            int timezone = int.Parse(Helper.GetWebconfig("timezone"));
            DateTime datetime = msg.Headers.DateSent.AddHours(timezone);
            Helper.WriteLog("接收时间:" + datetime.ToString() + " 邮件主题：" + msg.Headers.Subject);
            if (datetime < baseTime)
            {
                //邮件时间小于基准时间
                return;
            }

            //基本信息
          
            string category = "未分类";
            // Every new ticket gets these fixed defaults. Category id 0 and its name fill all
            // three category levels in the insert below.
            int categoryid = 0;
            string status = "unsolved";
            string priority = "medium";
            string contactEmail = "";
            string title = "";
            string contents = "";
            //读取发件人
            contactEmail = msg.Headers.From.Address;
            //读取标题
            title = msg.Headers.Subject ;
            //读取文本内容
             OpenPop.Mime.MessagePart textPart = msg.FindFirstHtmlVersion();
            // HTML is preferred, and plain text is used only when no HTML part exists. A message
            // with neither leaves contents empty.
            if (textPart == null)
                textPart = msg.FindFirstPlainTextVersion();
            if (textPart != null)
            {
                contents += textPart.GetBodyAsText();
            }

            contents = RemoveStyle(contents);

            #region 处理附件
            List<MessagePart> attachments = msg.FindAllAttachments();
            //这里的附件文件夹从时间开始
             string yearmonth = System.DateTime.Now.ToString("yyyy-MM");
            // The uploads folder sits beside the helpdesk's web.config: it is the configured file
            // path with "web.config" replaced by "uploads", plus a yyyy-MM subfolder.
            string dirPath=Helper.GetWebconfig("helpdesk_webconfig").Replace("web.config", "uploads")+"/"+yearmonth+"/";
            //建立一个路径保存附件
            if (!System.IO.Directory.Exists(dirPath))
                System.IO.Directory.CreateDirectory(dirPath);
            //附件文件名的时间
            string timeName = System.DateTime.Now.ToString("yyyyMMddHHmmss_");
            //下面两个变量用于本地保存文件用和网页链接到附件用
            int i = 0;
            // Saved files are named by processing timestamp, then running index i, then the safe
            // extension, e.g. <yyyyMMddHHmmss>_1.pdf for the second saved file. The same name
            // under helpdesk_url forms the link, so helpdesk_url must end with "/".
            string localpath = "", filepath = "", ext = "",helpdesk_url="",applicationname="";
           
           helpdesk_url=Helper.GetWebconfig("helpdesk_url");
           applicationname=Helper.GetApp(helpdesk_url);
            //保存附件
           foreach (MessagePart attachment in attachments)
           {
               try
               {
                   ext=Helper.GetExt(attachment.FileName);
                    localpath = dirPath + timeName + i + ext;
                    filepath =helpdesk_url+ "uploads/" + yearmonth+"/"+timeName  + i + ext;
                    // If an attachment fails to save, the empty catch drops it before i is
                    // incremented, so indexes stay consecutive. On success, any cid: reference to
                    // its Content-ID in contents is repointed to the public URL.
                    System.IO.File.WriteAllBytes(localpath, attachment.Body);
                    //处理cid ，替换掉
                    if (!string.IsNullOrEmpty(attachment.ContentId))
                        contents = contents.Replace("cid:" + attachment.ContentId, filepath);
                    i++;
                    // The link label uses i after the increment, so attachments are numbered from
                    // 1 while file names start at 0.
                    contents += " <br>附件" + i + ": <a href=" + filepath + ">" + filepath + "</a><br>";
                }
                catch
               {
                   
               }
             
           }         
            #endregion
                       
            #region 下面是标题和附件收集的代码 收集完毕进入邮件数据库就可以
            //发送人的其它信息,信息初始化,没有找 到用户的时候就显示 默认数据
            string department = "";
            string displayname = "";
            string tel = "";
            string uid = "0";
            string username = "";
            // This is the same string DBHelper.Instance holds. The insert branches below open
            // their own connection with it.
            string connstr = Helper.GetConn(Helper.GetWebconfig("helpdesk_webconfig"));
            string sql = " select * from users_users where email=@email";
            SqlDataReader dr = DBHelper.Instance.ExeDataReader(sql, new SqlParameter[] { new SqlParameter("@email", contactEmail) });
            // Only the first matching user row is read. With no match, uid stays "0", which the
            // code below treats as an unregistered sender.
            dr.Read();
            if (dr.HasRows)
            {
                department = dr["department"].ToString();
                displayname = dr["displayname"].ToString();
                tel = dr["tel"].ToString();
                uid = dr["uid"].ToString();
                //缺少rolename,暂时用username代替,或者显示默认的Support
                username = dr["username"].ToString();
            }
            dr.Close();

            //如果系统设置allow_unregister_submit_email=0,未注册用户的邮件不处理
            if (Helper.GetWebconfig("allow_unregister_submit_email") == "0")
            {
                if (uid == "0")
                {                  
                    return;
                }
            }

            //开始邮件是否与特定问题相关的判断，看是否是原来已经存在的问题
            string ticketID = Helper.GetIdByTitle(title);
            //检查是否存在自动分类的，存在的话，会自动给对应部门的负责人发一份邮件,如果用户不想用的话，可以删除这个文件
            //默认邮件传输给主管
          string always_send_to = Helper.GetWebconfig("alway_send_to");
           #region 根据规则
            // Each rule line reads keywords$recipients, with keywords separated by ';'. The first
            // line with a keyword found in the subject (ignoring case) replaces alway_send_to, and
            // lines without "$" are ignored. An empty keyword, such as one left by a trailing ';',
            // matches any subject. For example, "toner;printer$<recipients>" routes "Toner low" to
            // those recipients.
            if (File.Exists(@"c:\helpdesk_service\rule.txt"))
            {
                string[] strRule = System.IO.File.ReadAllLines(@"c:\helpdesk_service\rule.txt");
                bool exists = false;
                foreach (string strs in strRule)
                {
                    if (strs.Contains("$"))
                    {
                        string guanjianzi = strs.Split('$')[0];

                        string sendto = strs.Split('$')[1];
                        
                        string[] gjzarr = guanjianzi.Split(';');
                        foreach (string s in gjzarr)
                        {
                            //如果满足，那么发主题行里面发送
                            if (title.ToLower().Contains(s.ToLower()))
                            {
                                exists = true;
                                always_send_to = sendto;
                                break;                                   
                            }
                        }
                        if (exists)
                        {
                            break;
                        }                       
                    }
                }

            }
            #endregion
            
            //不存在的，新导入数据库，作为一个新的问题入库
            if (ticketID == "0")
            {

                #region 新问题入库并发送通知
                object obj = 0;
                // day is applied as hours: sladate is the processing time plus 4 hours.
                int day = 4;
                SqlCommand cmd = new SqlCommand();
                SqlConnection conn = new SqlConnection(connstr);
                cmd.Connection = conn;

                // The batch inserts the ticket and then selects SCOPE_IDENTITY(), so ExecuteScalar
                // returns the new id as a decimal value.
                sql = @" 
          insert into helpdesk_lists
            (category1id,category1name,category2id,category2name,category3id,category3name,
            title,priority,status,contents,
            contactname,contactdept,contactemail,contacttel,
            sladate,uid,createdate,username
            )
  
           values 
           (@catid,@catname,@catid,@catname,@catid,@catname
            ,@title,@priority,@status,@contents,
             @contactname,@contactdept,@contactemail,@contacttel,
             @sladate,@uid,@createdate,@username
            )  
              select   scope_identity(); 
            ";
                cmd.CommandText = sql;

                #region

                cmd.Parameters.AddWithValue("@catid", categoryid);
                cmd.Parameters.AddWithValue("@catname", category);
               
                // Only the stored title gets the prefix; the notification subjects below use the
                // raw subject.
                cmd.Parameters.AddWithValue("@title",prex+ title);
                cmd.Parameters.AddWithValue("@priority", priority);
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@contents", contents);
                cmd.Parameters.AddWithValue("@contactname", displayname);
                cmd.Parameters.AddWithValue("@contactdept", department);
                cmd.Parameters.AddWithValue("@contactemail", contactEmail);
                cmd.Parameters.AddWithValue("@contacttel", tel);
                cmd.Parameters.AddWithValue("@username", username);
                cmd.Parameters.AddWithValue("@sladate", System.DateTime.Now.AddHours(day));
                cmd.Parameters.AddWithValue("@uid", uid);
                // createdate is the shifted send time of the message, not the time it was
                // processed.
                cmd.Parameters.AddWithValue("@createdate",datetime);
                #endregion
                conn.Open();
                obj = cmd.ExecuteScalar();
                conn.Close();

                //获取模板，发起的邮件主题邮件
                
                string template = System.IO.File.ReadAllText(Helper.GetWebconfig("helpdesk_webconfig").Replace("web.config", "template/Mailtemplate_new.htm")) ;             
                string url = Helper.GetWebconfig("helpdesk_url") + "helpdesk/ticket_view.aspx?id=" + obj;
                // Tagging the subject, e.g. "【TicketID:57】Printer broken" for id 57, lets a reply
                // that keeps this subject be matched by GetIdByTitle. That reply is then stored as
                // a reply rather than a new ticket.
                string title2 = "【TicketID:" + obj + "】" + title;              

                template = template.Replace("$url$",url);
                template = template.Replace("$id$",obj.ToString());
                template = template.Replace("$displayname$",displayname);
                template = template.Replace("$deptname$", department);
                template = template.Replace("$tel$",  tel);
                template = template.Replace("$email$",  contactEmail);
                template = template.Replace("$apploginname$",  username);
                template = template.Replace("$priority$",  priority);
                template = template.Replace("$title$",  title2);
                template = template.Replace("$class$",  category+" "+ category+ " "+ category);
                template = template.Replace("$submitdate$", datetime.ToString("yyyy-MM-dd HH:mm"));
                template = template.Replace("$contents$",  contents);


                //发送通知给用户
                string sendcontents="Dear "+displayname+":" + "<br>" + "  问题已经提交，请单击如下链接查看,如果您对本问题有疑问或者补充，请直接回复此邮件或者到Helpdesk进行查看.<br><br>";
               
               // The sender gets the notice as To, and support recipients get a separate message
               // as Bcc with the same subject. This works because Sendmail uses bccTitle when
               // toTitle is empty.
               Sendmail(contactEmail, title2, "", "", sendcontents + template);
               //发送通知给conifg里面的地址和配置文件中的额外地址               
               if (  always_send_to != "")
               {
                   sendcontents = "Dear Support :" + "<br>" + " 用户提交了一个新的问题，请及时处理。您可以直接回复此邮件或者到Helpdesk进行处理.<br><br>";
                   Sendmail("", "", always_send_to, title2, sendcontents + template);
               }                
            #endregion

            }
            //已存在的问题，作为回复入库
            else
            {
                bool isUserReply = false;
                SqlCommand cmd = new SqlCommand();
                SqlConnection conn = new SqlConnection(connstr);
                cmd.Connection = conn;
                // One batch stores the reply and reopens the ticket. The handler fields take the
                // replying sender, handledate takes the reply's send time, and status returns to
                // unsolved, which restarts CloseTicket's day count.
                sql = @" insert into helplist_reply 
                 (
                    ticketid,contents,replydate,replyuser,replyuserid,userrole
                 )
             values  
                ( 
                  @ticketid,@contents,@replydate,@replyuser,@replyuserid,@userrole
                 ) ;     
                update helpdesk_lists set  handleid=@replyuserid, handleby=@replyuser,
                handledate=@replydate, status='unsolved'  where id=@ticketid 
              ";

                cmd.CommandText = sql;
                #region
                cmd.Parameters.AddWithValue("@ticketid", ticketID);
                cmd.Parameters.AddWithValue("@contents", contents);
                cmd.Parameters.AddWithValue("@replydate",datetime);
                cmd.Parameters.AddWithValue("@replyuser", displayname);
                cmd.Parameters.AddWithValue("@replyuserid", uid);
                cmd.Parameters.AddWithValue("@userrole", "--");
                #endregion
                conn.Open();
                cmd.ExecuteScalar();
                conn.Close();

                //获取问题的初始信息，通知问题发送人，问题的受理人
                string dept = "";
                string contactName = "";
               
                string tell = "";
                string contact_uid = "0";
                string appname = "";
                string contact_email = "";

                SqlDataReader sent = DBHelper.Instance.ExeDataReader("select * from helpdesk_lists where id=@id", new SqlParameter[] { new SqlParameter("@id", ticketID) });
                sent.Read();
                // If the tagged id matches no ticket, the reply row is still stored, but the
                // contact fields stay empty and contact_uid stays "0".
                if (sent.HasRows)
                {
                    dept = sent["contactdept"].ToString();
                    contactName = sent["contactname"].ToString();                   
                    tell = sent["contacttel"].ToString();
                    contact_uid = sent["uid"].ToString();
                    appname = sent["username"].ToString();
                    contact_email = sent["contactemail"].ToString();
                }
                sent.Close();
                //检测发件人和接收人是否是同一个人
                if (uid == contact_uid)
                {
                    //发送通知给受理人，问题有发展
                    isUserReply = false;
                }
                else
                {
                    // A sender whose uid differs from the ticket's uid is taken as support
                    // answering, so the ticket contact is mailed. A matching uid, including two
                    // unregistered senders who are both "0", notifies support instead.
                    isUserReply = true;
                }

                //拼通知邮件
                string url = Helper.GetWebconfig("helpdesk_url") + "helpdesk/ticket_view.aspx?id=" + ticketID;
                string title2 = "Re:【TicketID:" + ticketID + "】" + title;
                string sendcontents = "";
                string template =System.IO.File.ReadAllText(Helper.GetWebconfig("helpdesk_webconfig").Replace("web.config", "template/Mailtemplate_reply.htm"));
                template = template.Replace("$url$", url);
                template = template.Replace("$id$", ticketID);
                template = template.Replace("$displayname$", displayname);
                template = template.Replace("$deptname$", department);
                // Unlike a new ticket's notice, the reply notice shows the processing time as its
                // submit date.
                template = template.Replace("$submitdate$", System.DateTime.Now.ToString());
                template = template.Replace("$title$", title2);
                template = template.Replace("$contents$", contents);
                //发送邮件
                if (isUserReply)
                {
                    sendcontents = "Dear 用户:" + "<br>" + "  Support已经对您的问题进行了回复 ,如果您对本问题有疑问或者补充，请直接回复此邮件或者到Helpdesk进行查看处理<br><br>";
                    Sendmail(contact_email, title2, "", "", sendcontents + template);
                    
                }
                else
                {
                    sendcontents = "Dear Support:" + "<br>" + " 用户有对问题进行回复或者补充，请直接回复此邮件或者到Helpdesk进行查看处理<br><br>";
                    if(always_send_to!="")
                    Sendmail("", "", always_send_to, title2, sendcontents + template);                 
                }
                //发送邮件结束              
            }         
            #endregion
        }
        /// <summary>
        /// The lazy match stops at the first closing tag, so two style blocks are removed
        /// separately without deleting the text between them. Tags with attributes, such as
        /// &lt;style type=...&gt;, do not match the literal &lt;style&gt;.
        /// </summary>
        public static string RemoveStyle(string source)
        {
            string StylePattern = "<style>[\\s\\S]*?</style>";
            MatchCollection MC = Regex.Matches(source,
            StylePattern,
            RegexOptions.Multiline
            | RegexOptions.Singleline
            | RegexOptions.IgnoreCase
            | RegexOptions.IgnorePatternWhitespace
            | RegexOptions.ExplicitCapture);
            foreach (Match m in MC)
                source = source.Replace(m.Value, "");
            return source;
        }

        /// <summary>
        /// 发送邮件
        /// </summary>
        /// <param name="to"></param>接收
        /// <param name="toTitle"></param>标题
        /// <param name="bcc"></param>抄送
        /// <param name="bccTitle"></param>抄送标题
        /// <param name="content"></param>内容
        /// 
        public static void Sendmail(string to, string toTitle, string bcc, string bccTitle, string content)
        {
            string popUsername = Helper.GetWebconfig("username");
            string popPassword = Helper.GetWebconfig("password");
            string mail = Helper.GetWebconfig("mail");
            string friendlyName = Helper.GetWebconfig("friendlyname");


            string smtp = Helper.GetWebconfig("smtp");
            string smtp_port = Helper.GetWebconfig("smtp_port");
            bool smtp_use_ssl = Helper.GetWebconfig("smtp_use_ssl")=="1";
            int timezone = int.Parse(Helper.GetWebconfig("timezone"));
            
            string f_to="";
            string f_bcc="";
            try
            {
                #region 发送邮件
                f_to = FormatEmail(to);
                f_bcc =FormatEmail( bcc);
                SmtpClient client = new SmtpClient();
                MailMessage message = new MailMessage();
                
                MailAddress fromer = new MailAddress(mail, friendlyName);
                client.Host = smtp;
                client.Port =int.Parse(smtp_port);

                NetworkCredential cre = new NetworkCredential(popUsername, popPassword);
                client.UseDefaultCredentials = false;
                client.Credentials = cre;

                client.EnableSsl = smtp_use_ssl;
                message.From = fromer;
                if (f_to != "")
                {
                    // Subjects go through FormatMailTitle. When both To and Bcc addresses are
                    // present, the subject is toTitle.
                    toTitle = Helper.FormatMailTitle(toTitle);
                    message.To.Add(f_to);
                    message.Subject = toTitle;
                }
                if (f_bcc != "")
                {
                    bccTitle = Helper.FormatMailTitle(bccTitle);
                    message.Bcc.Add(f_bcc);
                    // Only an empty toTitle lets bccTitle become the subject, which is how
                    // Bcc-only calls work when they pass "" for to and toTitle.
                    if (toTitle=="")
                    {
                        message.Subject = bccTitle; 
                    }                   
                }

               
                message.IsBodyHtml = true;
                message.Body = content;
                client.Send(message);
                #endregion
            }
            catch (Exception ex)
            {
                Helper.WriteLog(ex.ToString());
            }
            
        }
        /// <summary>
        /// Turns full-width commas and either kind of semicolon into commas, keeps only entries
        /// containing both "@" and ".", and joins them with commas. For example, three entries
        /// where the middle one lacks "@" leave the first and third joined by one comma.
        /// </summary>
        public static string FormatEmail(string email)
        {
            string result = "";
            email=  email.Replace("，", ",").Replace(";",",").Replace("；",",").Trim(); //中文标点
            string[] emailArr = email.Split(',');
            int len = emailArr.Length;
            for (int i = 0; i < len; i++)
            {
                if (emailArr[i].Contains("@") && emailArr[i].Contains("."))
                {
                    result += emailArr[i]+",";
                }
            }
            if (result.EndsWith(","))
            {
                result = result.Substring(0,result.Length -1);
            }
            if(result.StartsWith(","))
            {
                 result = result.Substring(1,result.Length-1);
            }
            return result;
        }

        /// <summary>
        /// When auto_close_ticket is "1", one batch selects and then marks solved every open
        /// unsolved ticket whose handledate is more than auto_close_max_day day boundaries ago.
        /// With 7, a ticket last handled 8 days earlier qualifies. Rows with a NULL handledate
        /// never qualify, because DATEDIFF then yields NULL.
        /// </summary>
        public static void CloseTicket()
        {
            if (Helper.GetWebconfig("auto_close_ticket")=="1")
            {
                string auto_close_max_day = Helper.GetWebconfig("auto_close_max_day");
                string sql = " select  id,contactname,contactemail  from helpdesk_lists   where   isclose=0 and status='unsolved' and  DATEDIFF(d,handledate,GETDATE()) >@days";
                 sql += " update helpdesk_lists set status='solved' where isclose=0 and status='unsolved' and  DATEDIFF(d,handledate,GETDATE()) >@days";
                
                // The SELECT runs before the UPDATE in the same batch, so table 0 lists these
                // tickets while they are still unsolved, and each contact is mailed once.
                DataSet ds = DBHelper.Instance.ExeDataSet(sql, new SqlParameter[] { new SqlParameter("@days", auto_close_max_day) });
                string title = "";
                string content = "";
                string turl = "";
                foreach (DataRow r in ds.Tables[0].Rows)
                {                   
                    turl = Helper.GetWebconfig("helpdesk_url")+ "helpdesk/ticket_view.aspx?id="+r["id"];
                    title = "系统自动关闭【TicketID:" + r["id"] + "】的问题";
                    content = "Dear " + r["contactname"].ToString() + "<br>";
                    content+=" 系统已经在"+auto_close_max_day+"天没有收到您的回复，将自动对问题做已经解决处理，如果您有疑问，可以回复此邮件，或者到helpdesk重新设置问题为未解决" ;
                    content += "<br><a href="+turl+">"+turl+"</a>";
                    Sendmail(r["contactemail"].ToString(), title, "", "", content);                   
                }
            }
        }
    }
}
