/*
 * Static frame list and filter list shared by every CANview instance.
 */
using System.Collections.Generic;

namespace CAN
{
    class DATA
    {
        public static LinkedList<CANMessage> CANMsgList;
        public static List<CANFilter> FilterList;
    }
}
