// Stand-in for OpenPop.NET's Message, MessagePart and header: only the members MOService calls, over MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace OpenPop.Mime
{
    public class Message
    {
        private readonly MimeMessage message;

        public Message(MimeMessage message)
        {
            this.message = message;
            Headers = new MessageHeader
            {
                DateSent = message.Date.UtcDateTime,
                Subject = message.Subject,
                From = message.From.Mailboxes.FirstOrDefault()
            };
        }

        public MessageHeader Headers { get; }

        //第一个 text/html 部分，没有就返回 null
        public MessagePart FindFirstHtmlVersion()
        {
            TextPart html = message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsHtml);
            return html == null ? null : new MessagePart(html);
        }

        //第一个 text/plain 部分，没有就返回 null
        public MessagePart FindFirstPlainTextVersion()
        {
            TextPart text = message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsPlain);
            return text == null ? null : new MessagePart(text);
        }

        //除正文以外的所有叶子部分：附件和内嵌的图片等
        public List<MessagePart> FindAllAttachments()
        {
            return message.BodyParts.OfType<MimePart>()
                .Where(p => !(p is TextPart) || p.IsAttachment)
                .Select(p => new MessagePart(p)).ToList();
        }
    }

    public class MessageHeader
    {
        public DateTime DateSent { get; set; }
        public string Subject { get; set; }
        public MailboxAddress From { get; set; }
    }

    public class MessagePart
    {
        private readonly MimePart part;

        public MessagePart(MimePart part)
        {
            this.part = part;
        }

        public string FileName { get { return part.FileName; } }

        public string ContentId { get { return part.ContentId; } }

        public byte[] Body
        {
            get
            {
                MemoryStream stream = new MemoryStream();
                part.Content.DecodeTo(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// This cast makes a non-text part throw InvalidCastException in this stub, whereas
        /// OpenPop.NET decodes the body of any part as text.
        /// </summary>
        public string GetBodyAsText()
        {
            return ((TextPart)part).Text;
        }
    }
}
