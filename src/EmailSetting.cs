/*
 * Turns one Email element into fixed report options: sender, subject and body text, the Recipient,
 * CC and BCC child values, and three flags for when to send and what to attach, all read once in
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MasterCompileTool
{
    /// <summary>
    /// An email report read from an Email element of the settings file.
    /// </summary>
    internal class EmailSetting
    {
        internal String Subject { get; private set; }
        internal String senderName { get; private set; }
        internal String senderEmail { get; private set; }
        internal IEnumerable<String> Recipients { get; private set; }
        internal IEnumerable<String> CCs { get; private set; }
        internal IEnumerable<String> BCCs { get; private set; }
        internal String Body { get; private set; }
        internal Boolean EmailOnError { get; private set; }
        internal Boolean EmailOnAny { get; private set; }
        internal Boolean AttachAttachments { get; private set; }

        internal EmailSetting(XElement email)
        {
            // A missing subject becomes an empty string, while a missing senderName or senderEmail
            // below stays null.
            Subject = (String)email.Attribute("subject") ?? "";
            senderName = (String)email.Attribute("senderName");
            senderEmail = (String)email.Attribute("senderEmail");
            Recipients = email.Elements("Recipient").Select(e => e.Value).ToList();
            CCs = email.Elements("CC").Select(e => e.Value).ToList();
            BCCs = email.Elements("BCC").Select(e => e.Value).ToList();
            Body = (String)email.Element("Body") ?? "";
            // The nullable cast accepts xml boolean text such as true, false, 1 or 0, throws
            // FormatException on other text, and gives null when the attribute is absent, which
            // then defaults to false.
            EmailOnError = (Boolean?)email.Attribute("emailOnError") ?? false;
            EmailOnAny = (Boolean?)email.Attribute("emailOnAny") ?? false;
            AttachAttachments = (Boolean?)email.Attribute("attachAttachments") ?? false;
        }
    }
}
