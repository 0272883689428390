using System;
using System.Collections.Generic;
using DM2WebDB;

namespace com.pelvevel.biz.tags
{
    public class Tag
    {
        public string guid;
        public string name;
    }

    /// <summary>
    /// One tag operation of a user on an item, as the index keeps it in TAGHISTORY
    /// </summary>
    public class TagUserHistory
    {
        public string userGuid;
        public List<string> tagGuid;
        public DateTime timeStamp;
        public string operationType;
    }

    public class TagUserHistoryDisplay : TagUserHistory
    {
        public string userName;
        public string tagName;
        public long unixTimeStamp;
        public List<Tag> tags;
    }

    public class TagNameLookup
    {
        /// <summary>
        /// The tag of the guid, null for an unknown tag
        /// </summary>
        public Tag this[string tagGuid]
        {
            get
            {
                string name = DB.Scalar("SELECT name FROM tags WHERE guid = $1", tagGuid);
                return name == null ? null : new Tag { guid = tagGuid, name = name };
            }
        }
    }

    public static class TagNameUtil
    {
        public static readonly TagNameLookup TagNames = new TagNameLookup();
    }
}
