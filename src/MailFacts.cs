using System;

namespace Valrito.AutoReply
{
    // A snapshot of an incoming message, gathered once so rules can be tested repeatedly
    // without touching Outlook again.
    internal class MailFacts
    {
        public string Sender = "";        // the sender's email address
        public string SenderName = "";
        public string Subject = "";
        /// <summary>
        /// A delegate so the body is fetched only when a rule tests body words.
        /// </summary>
        public Func<string> Body = () => "";      // plain text, pulled on demand
        public bool HasAttachment;
        public bool HighImportance;
        public string Headers = "";       // raw internet headers (when available)
        public string OwnAddress = "";    // the account being checked
        public string AccountSmtp = "";   // which account the mail arrived at
        public string FolderEntryId = ""; // which folder the mail arrived in
        public bool IsNormalMail = true;  // a real email (not a meeting invite, receipt, report, etc.)
        public bool ToMe = true;          // true when you are on the To line (not only CC/BCC)
        /// <summary>
        /// Also a delegate so the contact lookup runs only when a rule needs it.
        /// </summary>
        public Func<bool> IsContact = () => false;
        public bool InInbox = true;
    }
}
