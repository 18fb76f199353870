/*
 * Maps a news record to a response object, copying its fields and converting both timestamps to
 * UTC; a null record leaves all properties at their defaults.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;

namespace PelraRio.APIModels.Response
{
    public class NewsView
    {
     
        public NewsView() { }

        public int ID { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public NewsTypes NewsType { get; set; }


        public NewsView(IW8News n)
        {
            if (n == null) return;
           ID = n.Id;


            // ToUniversalTime treats Unspecified-kind values as local time and shifts them, while
            // values already marked Utc pass through unchanged; a null RecordEdited stays null.
            RecordCreated = n.RecordCreated.ToUniversalTime();
            RecordEdited = n.RecordEdited?.ToUniversalTime();
            RecordDeleted = n.RecordDeleted;
            RefNo = n.RefNo;
            Title = n.Title;
            Body = n.Body;
            NewsType = n.NewsType;
        }
    }
}
