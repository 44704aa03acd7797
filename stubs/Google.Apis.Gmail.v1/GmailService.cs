// Stand-in for the Gmail client (Google.Apis.Gmail.v1): Users.Messages.Send(message, userId).Execute()
// writes the raw message, decoded from base64url, as an .eml file into the folder outbox/gmail under
// the working directory. Nothing is sent.
using System;
using System.IO;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1.Data
{
    public class Message
    {
        public string Id { get; set; }
        public string Raw { get; set; }
    }
}

namespace Google.Apis.Gmail.v1
{
    using Google.Apis.Gmail.v1.Data;

    public class GmailService
    {
        public static class Scope
        {
            public const string GmailSend = "https://www.googleapis.com/auth/gmail.send";
        }

        /// <summary>
        /// The initializer is ignored, unlike the real client, which authorizes requests with its
        /// credentials.
        /// </summary>
        public GmailService(BaseClientService.Initializer initializer)
        {
            Users = new UsersResource();
        }

        public UsersResource Users { get; }

        public class UsersResource
        {
            public MessagesResource Messages { get; } = new MessagesResource();
        }

        public class MessagesResource
        {
            public SendRequest Send(Message body, string userId) => new SendRequest(body, userId);
        }

        public class SendRequest
        {
            private readonly Message body;
            private readonly string userId;

            public SendRequest(Message body, string userId)
            {
                this.body = body;
                this.userId = userId;
            }

            /// <summary>
            /// userId goes unused, and the object returned is the body itself with a fresh GUID as
            /// its Id.
            /// </summary>
            public Message Execute()
            {
                var folder = Path.Combine(Directory.GetCurrentDirectory(), "outbox", "gmail");
                Directory.CreateDirectory(folder);
                var raw = body.Raw.Replace('-', '+').Replace('_', '/');
                raw = raw.PadRight(raw.Length + (4 - raw.Length % 4) % 4, '=');
                body.Id = Guid.NewGuid().ToString("N");
                File.WriteAllBytes(Path.Combine(folder, body.Id + ".eml"), Convert.FromBase64String(raw));
                return body;
            }
        }
    }
}
