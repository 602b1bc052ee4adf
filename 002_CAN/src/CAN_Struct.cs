/*
 * Value types for received CAN frames, filled by CANview.Logging, and for the ID filters that
 * CANview.FilterID matches against.
 */
namespace CAN
{
    public struct CANMessage
    {
        public bool Standard;
        public uint ID;
        public byte Lenght;
        public byte [] Data;
        public uint TimeStamp;
        public byte Command; //1 Standard - 2 BIT29 - 3extended
        public byte CS;
    }

    public struct CANFilter
    {
        public bool Standard;
        public int ID;
        public string Description;
    }
}
