/*
 * Parses and formats client requests of the form type|parameters, where type is a number. The
 * service splits incoming text on the '\0' end delimiter before passing each piece here.
 */
using System;
using NLog;

namespace library.briritix.messages
{
    public class InMessage : IBririTixServiceMessage
    {
        public BririTixServiceInMessageType type;

        public const char MESSAGE_TYPE_DELIM = '|';
        public const char MESSAGE_END_DELIM = '\0';

        private static Logger logger = LogManager.GetCurrentClassLogger();

        public string parameters = "";

        public InMessage(BririTixServiceInMessageType type)
        {
            this.type = type;
        }

        public InMessage(string msg)
        {
            import(msg);
        }

        /// <summary>
        /// Adds no end delimiter: type 3 with parameters "a" gives "3|a".
        /// </summary>
        public string export()
        {
            return ((int)type).ToString() + "" + MESSAGE_TYPE_DELIM + "" + parameters;
        }

        /// <summary>
        /// Null, empty or a lone end delimiter leaves the message unchanged, and so does text with
        /// no '|'. Enum.ToObject accepts any integer, even one with no named member. Everything
        /// after the first '|' becomes the parameters, inner '|' kept, so "3|a|b" gives parameters
        /// "a|b".
        /// </summary>
        public void import(string message)
        {
            if (message == null) return;
            if (message.Length <= 0) return;
            if (message.Equals(MESSAGE_END_DELIM.ToString())) return;
            string[] parts = message.Split(new char[] { MESSAGE_TYPE_DELIM });
            if (parts.Length < 2) return;

            type = (BririTixServiceInMessageType)Enum.ToObject(typeof(BririTixServiceInMessageType),Int32.Parse(parts[0]));
            if (type == BririTixServiceInMessageType.NOOP)
            {
                logger.Debug("Invalid message type during import {" + message + "}");
            }
            if (message.Length > 1)
            {
                parameters = String.Join(new String(new char[]{MESSAGE_TYPE_DELIM}), parts, 1, parts.Length - 1);
            }
        }
    }
}
