/*
 * Declares a packet contract: fill it from raw bytes or a serialized string, with a bool reporting
 * success; write it back to a string with export; or duplicate it with clone.
 */
namespace library.briritix.data
{
    public interface IBririTixDataPacket
    {
        bool import(byte[] bytes);
        bool import(string serializedString);
        string export();
        IBririTixDataPacket clone();

        /// <summary>
        /// The interface exposes these values for reading only, with no setters.
        /// </summary>
        int rotator {get;}
        int elbow {get;}
        int shoulder {get;}
        int wrist {get;}
        bool coinFront {get;}
        bool coinBack {get;}
        bool peg {get;}
        bool key { get; }
        int swing {get;}
        int door {get;}
        int jar { get; }
        int leftHandle {get;}
        int rightHandle {get;}
        int swivel {get;}
        int gripper {get;}
    }
}
