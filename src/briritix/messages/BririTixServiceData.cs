/*
 * Two enums list the message kinds for each direction, with NOOP first in both so it is the
 * default zero value. IBririTixServiceMessage writes a message to a string and reads one back.
 */
namespace library.briritix.messages
{
    public enum BririTixServiceOutMessageType
    {
        NOOP,
        DATA,
        STATUS,
        VERSION,
        CALIBRATION,
        LED
    }

    public enum BririTixServiceInMessageType
    {
        NOOP,
        GET_LED,
        SET_LED,
        GET_STATUS,
        GET_VERSION,
        GET_CALIBRATION,
        SET_CALIBRATION,
        CLOSE_APP,
        LOAD_CALIBRATION_FILE
    }

    public interface IBririTixServiceMessage
    {
        string export();
        void import(string message);
    }
}
