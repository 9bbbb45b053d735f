/*
 * Runs a GetEmail pass forever, logging any failure and sleeping monitor_interval minutes between
 * passes, or 10 when the setting is empty.
 */
using System;
using System.Text;
using System.Threading;
using Book.BLL;

//服务入口：每隔monitor_interval分钟收取一次邮件
//GB2312 编码需要先注册，否则 Helper.ToBase64 会失败，邮件发不出去
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
while (true)
{
    try
    {
        MOService.GetEmail(DateTime.Now);
    }
    catch (Exception ex)
    {
        Helper.WriteLog(ex.ToString());
    }
    string monitorInterval = Helper.GetWebconfig("monitor_interval");
    Thread.Sleep(TimeSpan.FromMinutes(monitorInterval != "" ? int.Parse(monitorInterval) : 10));
}
