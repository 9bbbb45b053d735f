/*
 * End-to-end tests that mail the helpdesk box over SMTP on localhost, run one MOService.GetEmail
 * pass (or start the built service), and then check helpdesk_lists rows, reply rows, saved uploads
 * and the notice mails in the Maildir boxes on disk. All tests share one database, one set of
 * mailboxes and the app config file, so the assembly turns off parallel runs. The static
 * constructor seeds the users once, and each test's constructor empties the boxes through Clear.
 * Send and Mails block in Wait until delivery shows up on disk, so a slow Postfix makes a check
 * time out instead of racing it. Tests that change appSettings or write rule.txt put the old state
 * back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Book.BLL;
using MailKit.Net.Smtp;
using MimeKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonitorEmail_PopSmtp.Tests
{
    //需要 stubs/hosts.sh 启动的 Postfix、Dovecot 和 SQL Server 替身
    public class JobTests
    {
        /// <summary>
        /// Maildir root: each box is a folder with new and cur subfolders, read straight from disk.
        /// </summary>
        const string MailRoot = "/var/mail/helpdesk.test/";
        /// <summary>
        /// Six folders above the test binaries; Start launches the service here, and relative paths
        /// such as stubs/helpdesk/uploads resolve against it once it is the current directory.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../.."));

        static JobTests()
        {
            //和 README 一样，从仓库根目录运行
            Directory.SetCurrentDirectory(Root);
            // MOService runs inside this test process, so it needs the same code-page provider
            // that Program registers before it sends mail.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Users are reset to exactly alice and bob; contact fields, Uid lookups and the
            // unregistered-sender case (carol) depend on these two rows.
            DBHelper.Instance.ExeNonquery("delete from users_users");
            DBHelper.Instance.ExeNonquery("insert into users_users (username,displayname,email,department,tel) values "
                + "('alice','Alice Wang','alice@helpdesk.test','IT','8001'); insert into users_users (username,displayname,email,department,tel) values "
                + "('bob','Bob Li','bob@helpdesk.test','Sales','8002')");
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with empty mailboxes.
        /// </summary>
        public JobTests()
        {
            Clear();
        }

        [Fact]
        public void Start_ProgramTurnsWaitingMailIntoTicket()
        {
            // helpdesk_lists is never cleared, so a GUID in each subject lets Tickets find only
            // this run's row.
            string subject = "Start " + Guid.NewGuid();
            Send("alice@helpdesk.test", subject, new BodyBuilder { HtmlBody = "<p>start</p>" });
            // The service DLL path comes from swapping the project name in the test output folder,
            // so both projects must build to matching folders.
            string dll = AppContext.BaseDirectory.Replace("MonitorEmail_PopSmtp.Tests", "MonitorEmail_PopSmtp") + "MonitorEmail_PopSmtp.dll";
            Process process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\"") { WorkingDirectory = Root });
            try
            {
                // Up to 60 seconds for the child process to start and finish a pass; the Mails
                // calls act as assertions, each failing unless a notice arrives.
                Wait(() => Tickets(subject).Rows.Count == 1, 60);
                Mails("alice");
                Mails("support");
            }
            finally
            {
                // The service loops forever, so it is killed even when an assertion failed.
                Process.GetProcessById(process.Id).Kill();
            }
        }

        [Fact]
        public void NewTicket_StoredAndNoticed()
        {
            string subject = "网络不通 " + Guid.NewGuid();
            Send("alice@helpdesk.test", subject, new BodyBuilder { HtmlBody = "<style>p{color:red}</style><p>三楼网络不通</p>" });
            MOService.GetEmail(DateTime.Now);

            DataRow row = Tickets(subject).Rows.Cast<DataRow>().Single();
            Assert.Contains("<p>三楼网络不通</p>", row["contents"].ToString());
            // Style blocks are stripped from the stored HTML while the rest of the markup stays.
            Assert.DoesNotContain("style", row["contents"].ToString());
            Assert.Equal(new[] { "Alice Wang", "IT", "8001", "alice", "unsolved" },
                new[] { row["contactname"], row["contactdept"], row["contacttel"], row["username"], row["status"] });
            Assert.Equal(Uid("alice@helpdesk.test"), row["uid"]);
            // Stored titles carry the prex prefix, but both notices use the bare subject behind
            // the ticket tag, and the sender and support each get exactly one.
            string title = "【TicketID:" + row["id"] + "】" + subject;
            Assert.Equal(title, Mails("alice").Single().Subject);
            Assert.Equal(title, Mails("support").Single().Subject);
            Assert.Contains(subject, File.ReadAllText(@"C:\helpdesk_service\log.txt"));

            //只有纯文本的邮件
            Clear();
            // Second case on emptied boxes: a mail with only a text part must still give ticket
            // contents.
            string plain = "打印机卡纸 " + Guid.NewGuid();
            Send("alice@helpdesk.test", plain, new BodyBuilder { TextBody = "三楼打印机卡纸" });
            MOService.GetEmail(DateTime.Now);
            Assert.Contains("三楼打印机卡纸", Tickets(plain).Rows[0]["contents"].ToString());
        }

        [Fact]
        public void Attachments_SavedAndLinked()
        {
            string subject = "截图 " + Guid.NewGuid();
            BodyBuilder body = new BodyBuilder();
            body.Attachments.Add("report.txt", Encoding.UTF8.GetBytes("report"));
            body.Attachments.Add("notes", Encoding.UTF8.GetBytes("notes"));
            MimeEntity image = body.Attachments.Add("screen.png", Encoding.UTF8.GetBytes("image"));
            // A Content-Id makes screen.png an inline image that the HTML refers to through cid:.
            image.ContentId = MimeKit.Utils.MimeUtils.GenerateMessageId();
            body.HtmlBody = "<img src=\"cid:" + image.ContentId + "\">";
            Send("alice@helpdesk.test", subject, body);
            MOService.GetEmail(DateTime.Now);

            string contents = Tickets(subject).Rows[0]["contents"].ToString();
            string month = DateTime.Now.ToString("yyyy-MM");
            // Every cid: reference must be rewritten into an upload URL.
            Assert.DoesNotContain("cid:", contents);
            // Collects each distinct file name under helpdesk_url/uploads/yyyy-MM/; reading those
            // files back must give exactly the three bodies, so the inline image, the
            // extensionless file and the .txt file are all saved and linked.
            List<string> files = Regex.Matches(contents, Regex.Escape(Helper.GetWebconfig("helpdesk_url") + "uploads/" + month + "/") + "([^\"<> ]+)")
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            Assert.Equal(new[] { "image", "notes", "report" }, files.Select(f => File.ReadAllText("stubs/helpdesk/uploads/" + month + "/" + f)).OrderBy(s => s));
        }

        [Fact]
        public void Reply_StoredAndNoticedToOtherSide()
        {
            string subject = "打不开邮箱 " + Guid.NewGuid();
            Send("alice@helpdesk.test", subject, new BodyBuilder { HtmlBody = "<p>help</p>" });
            MOService.GetEmail(DateTime.Now);
            string id = Tickets(subject).Rows[0]["id"].ToString();
            // Built like a mail client's reply subject, with the ticket tag carried over.
            string reply = "Re: 【TicketID:" + id + "】" + subject;

            //别人回复：通知问题的联系人
            Clear();
            // A reply from someone other than the contact sets bob as handler, leaves the status
            // unsolved, adds one reply row and notifies alice.
            Send("bob@helpdesk.test", reply, new BodyBuilder { HtmlBody = "<p>已重置密码</p>" });
            MOService.GetEmail(DateTime.Now);
            DataRow row = Tickets(subject).Rows[0];
            Assert.Equal(new[] { "Bob Li", Uid("bob@helpdesk.test"), "unsolved" }, new[] { row["handleby"], row["handleid"], row["status"] });
            Assert.NotEqual("", row["handledate"].ToString());
            DataTable replies = DBHelper.Instance.ExeDataSet("select * from helplist_reply where ticketid=@id", new[] { new SqlParameter("@id", id) }).Tables[0];
            Assert.Contains("已重置密码", replies.Rows.Cast<DataRow>().Single()["contents"].ToString());
            MimeMessage notice = Mails("alice").Single();
            Assert.Contains("【TicketID:" + id + "】", notice.Subject);
            // The notice body quotes the reply subject without the space after "Re:".
            Assert.Contains("标题: Re:【TicketID:" + id + "】", notice.HtmlBody);

            //联系人自己回复：通知 support
            Clear();
            // When the contact replies, support is notified and alice gets nothing.
            Send("alice@helpdesk.test", reply, new BodyBuilder { HtmlBody = "<p>可以了</p>" });
            MOService.GetEmail(DateTime.Now);
            Assert.Contains("【TicketID:" + id + "】", Mails("support").Single().Subject);
            Assert.Equal(0, Count("alice"));
        }

        [Fact]
        public void FetchRules_WindowSenderAndCount()
        {
            string old = "旧邮件 " + Guid.NewGuid(), stranger = "陌生人 " + Guid.NewGuid();
            // Dated an hour back, this mail falls outside the fetch window and never becomes a
            // ticket in either pass below.
            Send("alice@helpdesk.test", old, new BodyBuilder { HtmlBody = "old" }, DateTimeOffset.Now.AddHours(-1));
            Send("carol@helpdesk.test", stranger, new BodyBuilder { HtmlBody = "who" });
            // carol is not in users_users, so her mail is only taken while unregistered senders
            // are allowed.
            string allow = SetConfig("allow_unregister_submit_email", "0");
            try
            {
                MOService.GetEmail(DateTime.Now);
                Assert.Equal(0, Tickets(stranger).Rows.Count);
                SetConfig("allow_unregister_submit_email", "1");
                MOService.GetEmail(DateTime.Now);
                // A ticket from an unregistered sender gets uid "0".
                Assert.Equal("0", Tickets(stranger).Rows[0]["uid"]);
                Assert.Equal(0, Tickets(old).Rows.Count);
            }
            finally
            {
                SetConfig("allow_unregister_submit_email", allow);
            }

            Clear();
            string[] subjects = { "第一封 " + Guid.NewGuid(), "第二封 " + Guid.NewGuid(), "第三封 " + Guid.NewGuid() };
            foreach (string s in subjects)
            {
                Send("alice@helpdesk.test", s, new BodyBuilder { HtmlBody = s });
                // Date headers carry whole seconds, so waiting over a second gives the three mails
                // distinct, ordered dates.
                Thread.Sleep(1100);
            }
            // At most two mails per pass, newest first.
            string max = SetConfig("every_time_fetch_max_count", "2");
            string desc = SetConfig("mail_order_desc", "1");
            try
            {
                // Rows with a larger id than this are the tickets made by the coming pass.
                object last = DBHelper.Instance.ExeScalar("select max(id) from helpdesk_lists");
                MOService.GetEmail(DateTime.Now);
                // Descending order gives the third mail, then the second; the first is left out by
                // the limit.
                Assert.Equal(new[] { subjects[2], subjects[1] }, TitlesAfter(last));
                SetConfig("mail_order_desc", "0");
                last = DBHelper.Instance.ExeScalar("select max(id) from helpdesk_lists");
                MOService.GetEmail(DateTime.Now);
                // The ascending pass stores the same two newest mails in creation order, so the
                // limit picks the newest two either way and mail_order_desc only sets which is
                // stored first.
                Assert.Equal(new[] { subjects[1], subjects[2] }, TitlesAfter(last));
            }
            finally
            {
                SetConfig("every_time_fetch_max_count", max);
                SetConfig("mail_order_desc", desc);
            }
        }

        [Fact]
        public void KeywordRule_RoutesNotice()
        {
            string rule = @"c:\helpdesk_service\rule.txt";
            // Rule line: keywords separated by ';', then '$' and the address to notify; a subject
            // containing 打印机 sends the notice to bob instead of support.
            File.WriteAllText(rule, "打印机;printer$bob@helpdesk.test");
            try
            {
                string subject = "打印机卡纸 " + Guid.NewGuid();
                Send("alice@helpdesk.test", subject, new BodyBuilder { HtmlBody = "<p>卡纸</p>" });
                MOService.GetEmail(DateTime.Now);
                Assert.EndsWith(subject, Mails("bob").Single().Subject);
                Mails("alice");
                Assert.Equal(0, Count("support"));
            }
            finally
            {
                File.Delete(rule);
            }
        }

        [Fact]
        public void AutoClose_ClosesStaleTicketsOnly()
        {
            // Auto-close must catch a ticket last handled 10 days ago and leave one handled a day
            // ago.
            string stale = Insert("过期 " + Guid.NewGuid(), DateTime.Now.AddDays(-10));
            string fresh = Insert("新鲜 " + Guid.NewGuid(), DateTime.Now.AddDays(-1));
            MOService.GetEmail(DateTime.Now);

            Assert.Equal("solved", Status(stale));
            Assert.Equal("unsolved", Status(fresh));
            // The contact is told about the closed ticket with this fixed subject.
            Assert.Contains(Mails("alice"), m => m.Subject == "系统自动关闭【TicketID:" + stale + "】的问题");
        }

        /// <summary>
        /// Runs each DBHelper entry point with SqlParameter values, then checks that a failing
        /// statement surfaces as SqlException.
        /// </summary>
        [Fact]
        public void DataAccess_WithParameters()
        {
            string email = Guid.NewGuid() + "@example.test";
            DBHelper.Instance.ExeNonquery("insert into users_users (username,displayname,email) values (@username,'Dora',@email)",
                new[] { new SqlParameter("@username", "dora"), new SqlParameter("@email", email) });
            object uid = DBHelper.Instance.ExeScalar("select uid from users_users where email=@email", new[] { new SqlParameter("@email", email) });
            using (SqlDataReader dr = DBHelper.Instance.ExeDataReader("select * from users_users where uid=@uid", new[] { new SqlParameter("@uid", uid) }))
            {
                Assert.True(dr.Read());
                Assert.Equal(email, dr["email"].ToString());
            }
            DataSet ds = DBHelper.Instance.ExeDataSet("select * from users_users where email=@email", new[] { new SqlParameter("@email", email) });
            Assert.Equal("Dora", ds.Tables[0].Rows[0]["displayname"]);
            DBHelper.Instance.ExeNonquery("delete from users_users where email=@email", new[] { new SqlParameter("@email", email) });
            Assert.Throws<SqlException>(() => DBHelper.Instance.ExeNonquery("select * from no_such_table"));
        }

        /// <summary>
        /// Waiting for the incoming and active queues to drain keeps a late notice from an earlier
        /// test from landing after the boxes are emptied.
        /// </summary>
        static void Clear()
        {
            //先等 Postfix 把之前的通知投递完
            Wait(() => new[] { "incoming", "active" }.All(q => Directory.GetFiles("/var/spool/postfix/" + q, "*", SearchOption.AllDirectories).Length == 0));
            // Removes files from new and cur of the four boxes; a box folder that does not exist
            // yet is skipped.
            foreach (string dir in new[] { "helpdesk", "support", "alice", "bob" }.SelectMany(b => new[] { MailRoot + b + "/new", MailRoot + b + "/cur" }).Where(Directory.Exists))
                foreach (string file in Directory.GetFiles(dir))
                    File.Delete(file);
        }

        //像用户一样通过 Postfix 发信给 helpdesk，等到投递完成
        static void Send(string from, string subject, BodyBuilder body, DateTimeOffset? date = null)
        {
            // The box count before sending lets Wait tell when this mail has been delivered, so
            // GetEmail is never called before the mail is there.
            int before = Count("helpdesk");
            MimeMessage message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse("helpdesk@helpdesk.test"));
            message.Subject = subject;
            // An explicit Date lets a test backdate a mail past the fetch window.
            message.Date = date ?? DateTimeOffset.Now;
            message.Body = body.ToMessageBody();
            using (SmtpClient client = new SmtpClient())
            {
                client.Connect("localhost", 25, MailKit.Security.SecureSocketOptions.None);
                client.Send(message);
                client.Disconnect(true);
            }
            Wait(() => Count("helpdesk") > before);
        }

        static int Count(string box)
        {
            // Counts files in both new and cur; a missing folder counts as zero.
            return new[] { "/new", "/cur" }.Where(d => Directory.Exists(MailRoot + box + d)).Sum(d => Directory.GetFiles(MailRoot + box + d).Length);
        }

        static List<MimeMessage> Mails(string box)
        {
            // Waits for at least one mail, then loads only the files under new.
            Wait(() => Count(box) > 0);
            return Directory.GetFiles(MailRoot + box + "/new").Select(f => MimeMessage.Load(f)).ToList();
        }

        static void Wait(Func<bool> done, int seconds = 30)
        {
            // Polls every 200 ms, so the default 30 seconds gives 150 tries; the final assertion
            // turns a timeout into a test failure.
            for (int i = 0; i < seconds * 5 && !done(); i++)
                Thread.Sleep(200);
            Assert.True(done());
        }

        static DataTable Tickets(string subject)
        {
            // Stored titles start with the prex setting, so the lookup adds it to the bare
            // subject.
            return DBHelper.Instance.ExeDataSet("select * from helpdesk_lists where title=@title",
                new[] { new SqlParameter("@title", Helper.GetWebconfig("prex") + subject) }).Tables[0];
        }

        static List<string> TitlesAfter(object id)
        {
            // Rows come in id order, which is insertion order, and the prex prefix is cut off by
            // its length.
            return DBHelper.Instance.ExeDataSet("select title from helpdesk_lists where id>@id order by id", new[] { new SqlParameter("@id", id) })
                .Tables[0].Rows.Cast<DataRow>().Select(r => r["title"].ToString().Substring(Helper.GetWebconfig("prex").Length)).ToList();
        }

        static string Uid(string email)
        {
            return DBHelper.Instance.ExeScalar("select uid from users_users where email=@email", new[] { new SqlParameter("@email", email) }).ToString();
        }

        static string Insert(string title, DateTime handledate)
        {
            // scope_identity in the same batch returns the id of the row just inserted; the row
            // has no uid or username.
            return DBHelper.Instance.ExeScalar("insert into helpdesk_lists (title,status,contactname,contactemail,handledate) values "
                + "(@title,'unsolved','Alice Wang','alice@helpdesk.test',@handledate) select scope_identity()",
                new[] { new SqlParameter("@title", title), new SqlParameter("@handledate", handledate) }).ToString();
        }

        static string Status(string id)
        {
            return DBHelper.Instance.ExeScalar("select status from helpdesk_lists where id=@id", new[] { new SqlParameter("@id", id) }).ToString();
        }

        static string SetConfig(string key, string value)
        {
            // Writes the test host's own config file; the key must already exist there, and the
            // refresh makes later appSettings reads in this process see the new value.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            string old = config.AppSettings.Settings[key].Value;
            config.AppSettings.Settings[key].Value = value;
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            // The old value is returned so the caller can restore it in a finally block.
            return old;
        }
    }
}
