/*
 * Formats and parses the service's outgoing messages as type|parameters, with the type written as
 * an invariant-culture number. When parsing it tolerates text that is partial or malformed.
 */
using System;
using System.Globalization;
using NLog;

namespace library.briritix.messages
{
    public class OutMessage : IBririTixServiceMessage
    {
        public BririTixServiceOutMessageType type;

        public const char MESSAGE_TYPE_DELIM = '|';
        public const char MESSAGE_END_DELIM = '\0';

        public string parameters = "";

        private static Logger logger = LogManager.GetCurrentClassLogger();

        public OutMessage(BririTixServiceOutMessageType type)
        {
            this.type = type;
        }

        public OutMessage(string msg)
        {
            import(msg);
        }

        public string export()
        {
            // The invariant culture keeps culture-specific formatting out of the number, so
            // clients in any locale parse it the same way.
            return ((int)type).ToString("G", CultureInfo.InvariantCulture) + "" + MESSAGE_TYPE_DELIM + "" + parameters;
        }

        /// <summary>
        /// Unlike InMessage, any non-empty input first resets type to NOOP and parameters to empty.
        /// Text with no '|' or with a non-numeric type therefore leaves a NOOP message. Example:
        /// "2|a|b" gives type 2 and parameters "a|b".
        /// </summary>
        public void import(string message)
        {
            try
            {
                if (message == null) return;
                if (message.Length <= 0) return;
                if (message.Equals(MESSAGE_END_DELIM.ToString())) return;
                type = BririTixServiceOutMessageType.NOOP;
                parameters = "";
                string[] parts = message.Split(new char[] { MESSAGE_TYPE_DELIM });
                if (parts.Length < 2) return;
                int type_index = Int32.Parse(parts[0]);
                type = (BririTixServiceOutMessageType)Enum.ToObject(typeof(BririTixServiceOutMessageType), type_index);

                if (type == BririTixServiceOutMessageType.NOOP)
                {
                    logger.Debug("Invalid message type during import {" + message + "}");
                }

                if (message.Length > 1)
                {
                    parameters = String.Join(new String(new char[] { MESSAGE_TYPE_DELIM }), parts, 1, parts.Length - 1);
                }
            }
            catch (FormatException) { /* do nothing if message is not completelly formatted yet*/ }
            catch (Exception) { parameters = ""; }
        }
    }
}
