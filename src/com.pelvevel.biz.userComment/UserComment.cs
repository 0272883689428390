/*
 * Loads the stored comments of one container for the documents in a search result.
 * GetUserCommentsOfItems sends one parameterized query, reads the rows in modified_time order and
 * maps each row by column position into a UserCommentData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM2ContentIndexingMsg;
using DM2WebDB;
using Npgsql;

namespace com.pelvevel.biz.userComment
{
    public class UserCommentData
    {
        public string documentId;
        public string comment;
        public string lastModifiedUserName;
        public DateTime lastModifiedTime;
    }

    public class UserComment
    {
        /// <summary>
        /// Comments of the review set's users on the items of the search result, oldest first
        /// </summary>
        public List<UserCommentData> GetUserCommentsOfItems(string containerGuid, SearchResult searchResult)
        {
            List<UserCommentData> comments = new List<UserCommentData>();
            // All document ids go as one array parameter matched with ANY, so a search result with
            // no items yields no rows and a repeated id does not repeat rows. The connection is
            // disposed along with the command.
            using (NpgsqlCommand command = DB.Command("SELECT document_id, comment, user_name, modified_time FROM user_comments " +
                "WHERE container_guid = $1 AND document_id = ANY($2) ORDER BY modified_time",
                containerGuid, searchResult.resultItem.Select(item => item.documentId).ToArray()))
            using (command.Connection)
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    comments.Add(new UserCommentData
                    {
                        documentId = reader.GetString(0),
                        comment = reader.GetString(1),
                        lastModifiedUserName = reader.GetString(2),
                        lastModifiedTime = reader.GetDateTime(3)
                    });
                }
            }
            return comments;
        }
    }
}
