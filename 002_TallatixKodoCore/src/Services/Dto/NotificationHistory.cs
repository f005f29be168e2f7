/*
 * Stored notification record whose equality ignores CreationDate, so entries with the same message
 * type, message, title and path compare equal even when they were created at different times.
 */
using Tallatix.Kodo.Core.Services.Enums;
using System;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Services.Dto
{
    [DataContract]
    public class NotificationHistory : IEquatable<NotificationHistory>
    {
        [DataMember]
        public DateTime CreationDate { get; set; }

        [DataMember]
        public string FullPath { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public KodoMessageType MessageType { get; set; }

        [DataMember]
        public string Title { get; set; }

        /// <summary>
        /// Compares strings by content; other must be non-null, because its members are read
        /// without a check.
        /// </summary>
        public bool Equals(NotificationHistory other)
        {
            if (MessageType != other.MessageType)
                return false;

            if (Message != other.Message)
                return false;

            if (Title != other.Title)
                return false;

            if(FullPath != other.FullPath)
                return false;

            return true;
        }

        public override bool Equals(object obj)
        {
            return obj is NotificationHistory && Equals((NotificationHistory)obj);
        }

        /// <summary>
        /// Hashes only Message and Title, a subset of the fields Equals compares, so equal objects
        /// still get equal hashes; null strings add nothing to the starting value of 1.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = 1;
            if (Message != null)
                hash += Message.GetHashCode();

            if (Title != null)
                hash += Title.GetHashCode();

            return hash;
        }
    }
}
