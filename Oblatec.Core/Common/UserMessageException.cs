/*
 * Defines an exception that carries user-facing text, an ErrorCode and a hint. Every constructor
 * chains down to the last one, which joins the messages into the base Exception message and copies
 * Code and Hint into the Data dictionary.
 */
using System;
using System.Collections.Generic;

namespace Oblatec.Core.Common
{
    public class UserMessageException : Exception
    {
        public ErrorCode Code { get; private set; }
        public string Hint { get; private set; }
        public IEnumerable<string> Messages { get; private set; }
        /// <summary>
        /// Only a code is given, so the message list is empty and the joined base message is the
        /// empty string.
        /// </summary>
        public UserMessageException(ErrorCode code) : this(null, code, new List<string>())
        {
        }

        public UserMessageException(string message, string hint = "") : this(ErrorCode.NONE, message, hint)
        {
        }

        public UserMessageException(Exception innerException, ErrorCode code, string message, string hint = "") : this(innerException, code, new List<string> {message}, hint)
        {
        }

        public UserMessageException(Exception innerException, string message, string hint = "") : this(innerException, ErrorCode.NONE, new List<string> {message}, hint)
        {
        }

        public UserMessageException(ErrorCode code, string message, string hint = "") : this(code, new List<string> {message}, hint)
        {
        }
        
        public UserMessageException(ErrorCode code, IEnumerable<string> messages, string hint = "") : this(null, code, messages, hint)
        {
        }

        /// <summary>
        /// Two messages "A" and "B" give the base message "A,\nB". A lazy sequence is enumerated
        /// here and again whenever Messages is read.
        /// </summary>
        public UserMessageException(Exception innerException, ErrorCode code, IEnumerable<string> messages, string hint = "") : base(string.Join(",\n", messages), innerException)
        {
            Code = code;
            Messages = messages;
            Hint = hint;
            // Data keeps Code and Hint under string keys, so they can be read without casting to
            // this type.
            Data["Code"] = code;
            Data["Hint"] = Hint;
        }
    }
}
