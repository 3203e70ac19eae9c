/*
 * Plain data describing an item to index, with its location, size, times, job IDs, type
 * information and, for mail, its message fields.
 */
namespace DM2ContentIndexingMsg
{
    /// <summary>
    /// An item to index; times are Unix times in seconds.
    /// </summary>
    public class GResultItem
    {
        public string documentId;
        public long aFileId;
        public long aFileLength;
        public long aFileOffset;
        public int commcellNo;
        public int dataType;
        public int appType;
        public int appId;
        public int clientId;
        public string turboGuid;
        public string viewsourceurl;
        public long sizeKB;
        public long modifiedTime;
        public long accessTime;
        public long backupEndTime;
        public long backupTime;
        public long jobId;
        public long ciJobId;
        public int pushError;
        public string MIMEType;
        public string docVector;
        public string folderPath;
        public int cloudId;
        public long itemAddedTime;
        /// <summary>
        /// Reaches the mail fields through AppSpecificInfo, whose only member is eMail.
        /// </summary>
        public AppSpecificInfo appSpecific;
    }

    public class AppSpecificInfo
    {
        public EMailInfo eMail;
    }

    public class EMailInfo
    {
        /// <summary>
        /// Each address list and other mail field is one string; the smtp fields sit next to from,
        /// to, cc and bcc as separate values.
        /// </summary>
        public string from, smtpFrom, to, smtpTo, cc, smtpCC, bcc, smtpBCC, subject, attachments, specialFlag, attachmentName,
            mailBox, links, attachedTo, header, convid, convtopic, category;
        public int messageFlags;
        public int importance;
    }
}
