/*
 * A comment attached to a logged event through EventId. As a created-and-changed log item, it
 * reports CommentId as its item id and Comment as its item type.
 */
using CYNOVIK.Libraries.Model.Log.Interfaces;
using CYNOVIK.Libraries.Model.Log.Types;
using System;

namespace CYNOVIK.Libraries.Model.Log
{
    public class Comment : LogCreatedChangedItem
    {
        public Guid CommentId { get; set; }
        public Guid EventId { get; set; }
        public string Text { get; set; }

        public override Guid? GetItemId()
        {
            return this.CommentId;
        }

        public override LogItemTypes GetLogItemType()
        {
            return LogItemTypes.Comment;
        }
    }
}
