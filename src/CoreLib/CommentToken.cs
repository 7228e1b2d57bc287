/*
 * Keeps an in-memory list of comments and a change log of them, driven by two counters. ActionTree
 * holds the list under a lock, along with a running update number and a running comment id, both
 * advanced with Interlocked. Creating, editing or deleting a comment stamps it with a fresh update
 * number. JoinCondition uses those numbers to return everything that changed after a given point,
 * sorted by update number. CloneStream merges comments made elsewhere and raises both counters
 * past their numbers, so ids handed out later cannot collide with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Класс комментария
    /// </summary>
    [ConstructClass(ConstructType.Body)]
    public class CommentToken : IComment
    {
        private int dbId;
        private long commentId;
        private DateTime date;
        private string contents;
        private long updateNumber;
        private bool deleted;

        public CommentToken() { }

        public CommentToken(DateTime value, string comment)
        {
            Date = value;
            Contents = comment;
        }

        /// <summary>
        /// Copies DbID, Date, Contents and CommentID only, so the copy starts with UpdateNumber 0
        /// and Deleted false.
        /// </summary>
        public CommentToken(IComment value)
        {
            DbID = value.DbID;
            Date = value.Date;
            Contents = value.Contents;
            CommentID = value.CommentID;
        }
        public int DbID { get { return dbId; } set { dbId = value; } }
        public long CommentID { get { return commentId; } set { commentId = value; } }
        public DateTime Date { get { return date; } set { date = value; } }
        public string Contents { get { return contents; } set { contents = value; } }
        public long UpdateNumber { get { return updateNumber; } set { updateNumber = value; } }
        public bool Deleted { get { return deleted; } set { deleted = value; } }
    }

    public class ActionTree
    {
        /// <summary>
        /// Highest update number handed out or merged; every change to a comment gets the next one,
        /// which orders the change log.
        /// </summary>
        private long lastUpdateNumber;
        private long lastCommentId;
        private readonly List<CommentToken> comments = new List<CommentToken>();

        public ActionTree() { }

        public long RegisterCommand { get { return lastUpdateNumber; } }

        /// <summary>
        /// Interlocked.Increment returns the new value, so the first call on a fresh tree yields 1.
        /// </summary>
        public long IncreaseConnection() => System.Threading.Interlocked.Increment(ref lastUpdateNumber);
        
        public long QuoteForm { get { return lastCommentId; } }

        public long ShowIcon() => System.Threading.Interlocked.Increment(ref lastCommentId);
        
        public CommentToken[] InsertToolbar()
        {
            // Copies the list under the lock, but the tokens are the same objects, so later edits
            // and deletions still show through them.
            lock (comments) { return comments.ToArray(); }
        }

        public bool SearchStore(long id)
        {
            lock (comments) { return comments.Any(comment => comment.CommentID == id); }
        }

        public IList<CommentToken> SaveFunction(Func<CommentToken, bool> value)
        {
            lock (comments) { return comments.Where(value).ToList(); }
        }

        /// <summary>
        /// Cast&lt;T&gt; throws InvalidCastException when a matching CommentToken cannot be cast to
        /// T.
        /// </summary>
        public IList<T> SaveFunction<T>(Func<CommentToken, bool> predicate) where T : IComment
        {
            lock (comments)
            { return comments.Where(predicate).Cast<T>().ToList(); }
        }

        /// <summary>
        /// The function gets the live list while the lock is held, so it may read or change the
        /// list without racing other callers.
        /// </summary>
        public CommentToken DisconnectCondition(Func<List<CommentToken>, CommentToken> func)
        {
            lock (comments) { return func(comments); }
        }

        /// <summary>
        /// Both counters are raised to at least the merged comment's numbers even when the comment
        /// is a duplicate, and a duplicate CommentID is never added twice.
        /// </summary>
        public void CloneStream(CommentToken comment)
        {
            lock (comments)
            {
                if (comment.UpdateNumber > lastUpdateNumber) { lastUpdateNumber = comment.UpdateNumber; }
                if (comment.CommentID > lastCommentId) { lastCommentId = comment.CommentID; }
                if (!comments.Any(x => x.CommentID == comment.CommentID)) { comments.Add(comment); }
            }
        }

        /// <summary>
        /// With counters at 4 (ids) and 9 (updates), the new comment gets CommentID 5 and
        /// UpdateNumber 10 and is appended to the list.
        /// </summary>
        public CommentToken ProcessResource(DateTime value, string comment)
        {
            CommentToken created;
            lock (comments)
            {
                created = new CommentToken
                {
                    CommentID = ShowIcon(),
                    UpdateNumber = IncreaseConnection(),
                    Date = value,
                    Contents = comment
                };
                comments.Add(created);
            }

            return created;
        }

        /// <summary>
        /// Numbers the comment exactly as ProcessResource does but never adds it to the list, so
        /// both counters still move forward.
        /// </summary>
        public CommentToken ReplaceNode(DateTime value, string comment)
        {
            lock (comments)
            {
                CommentToken created = new CommentToken
                {
                    CommentID = ShowIcon(),
                    UpdateNumber = IncreaseConnection(),
                    Date = value,
                    Contents = comment
                };
                return created;
            }
        }

        /// <summary>
        /// Returns ContextDesigner.reasonEnabled when no comment has the id; otherwise it flags the
        /// comment as deleted in place.
        /// </summary>
        public CommentToken ReduceControl(long id)
        {
            CommentToken v = ContextDesigner.reasonEnabled;
            lock (comments)
            {
                v = comments.FirstOrDefault(comment => comment.CommentID == id);
                if (v == null)
                {
                    return ContextDesigner.reasonEnabled;
                }

                // The comment stays in the list with a new update number and the Deleted flag, so
                // JoinCondition passes the deletion on to clients that ask for later changes.
                v.UpdateNumber = IncreaseConnection();
                v.Deleted = true;
            }

            return v;
        }

        /// <summary>
        /// Replaces the text in place and gives the comment a new update number; an unknown id
        /// returns ContextDesigner.reasonEnabled.
        /// </summary>
        public CommentToken SearchProcess(long id, string comment)
        {
            CommentToken v = ContextDesigner.reasonEnabled;
            lock (comments)
            {
                v = comments.FirstOrDefault(s => s.CommentID == id);
                if (v == null)
                {
                    return ContextDesigner.reasonEnabled;
                }

                v.UpdateNumber = IncreaseConnection();
                v.Contents = comment;
            }

            return v;
        }

        public int SelectEmulator { get { return comments.Count; } }

        /// <summary>
        /// The counter is read once before the lock, and only changes numbered from since+1 to that
        /// value are returned. For example, with since 3 and the counter at 7, comments numbered 4
        /// to 7 come back sorted, and anything numbered later is left for the next call.
        /// </summary>
        public CommentToken[] JoinCondition(long since)
        {
            long current = RegisterCommand;
            var changes = new List<CommentToken>();
            lock (comments)
            {
                foreach (CommentToken comment in comments)
                {
                    if (comment.UpdateNumber > since)
                    {
                        if (comment.UpdateNumber <= current)
                        { changes.Add(comment); }
                    }
                }
            }

            return changes.OrderBy(x => x.UpdateNumber).ToArray();
        }

        /// <summary>
        /// Sets the update counter directly and can move it backwards; the next IncreaseConnection
        /// returns value + 1.
        /// </summary>
        internal void DetachForm(long value)
        {
            lastUpdateNumber = value;
        }
    }
}
