/*
 * Pins the parsing helpers with fixed inputs: a ticket id comes only from a complete 【TicketID:n】
 * tag and is "0" otherwise, including when a malformed tag comes first; address lists split on
 * ASCII and full-width commas and semicolons and drop entries like nobody or b@localhost; style
 * blocks go regardless of case and line breaks; server-script extensions gain ".txt" and others
 * are lower-cased from the last dot.
 */
using Book.BLL;
using Xunit;

namespace MonitorEmail_PopSmtp.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("【TicketID:12】打印机坏了", "12")]
        [InlineData("Re: 【TicketID:7】网络不通", "7")]
        [InlineData("TicketID:7 网络不通", "0")]
        [InlineData("Re:【TicketIDx】【TicketID:5】", "0")]
        public void GetIdByTitle(string title, string id)
        {
            Assert.Equal(id, Helper.GetIdByTitle(title));
        }

        [Theory]
        [InlineData("a@x.com，b@y.com；c@z.com;d@w.com", "a@x.com,b@y.com,c@z.com,d@w.com")]
        [InlineData("nobody,a@x.com,b@localhost", "a@x.com")]
        public void FormatEmail(string email, string result)
        {
            Assert.Equal(result, MOService.FormatEmail(email));
        }

        [Fact]
        public void RemoveStyle()
        {
            Assert.Equal("<p>x</p>", MOService.RemoveStyle("<STYLE>a{}</STYLE><p>x</p><style>\nb{color:red}\n</style>"));
        }

        [Theory]
        [InlineData("page.ASPX", ".aspx.txt")]
        [InlineData("h.ashx", ".ashx.txt")]
        [InlineData("old.asp", ".asp.txt")]
        [InlineData("view.cshtml", ".cshtml.txt")]
        [InlineData("photo.v1.JPG", ".jpg")]
        public void GetExt(string path, string ext)
        {
            Assert.Equal(ext, Helper.GetExt(path));
        }
    }
}
