// Stand-in for OpenPop.NET's Pop3Client: only the members MOService calls, handed to MailKit.
using System;
using MailKit.Security;

namespace OpenPop.Pop3
{
    public class Pop3Client : IDisposable
    {
        private readonly MailKit.Net.Pop3.Pop3Client client = new MailKit.Net.Pop3.Pop3Client();

        public void Connect(string hostname, int port, bool useSsl)
        {
            client.Connect(hostname, port, useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
        }

        public void Authenticate(string username, string password)
        {
            client.Authenticate(username, password);
        }

        public int GetMessageCount()
        {
            return client.GetMessageCount();
        }

        //messageNumber 从1开始
        public OpenPop.Mime.Message GetMessage(int messageNumber)
        {
            return new OpenPop.Mime.Message(client.GetMessage(messageNumber - 1));
        }

        public void Disconnect()
        {
            client.Disconnect(true);
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
