/*
 * Offers two write-only properties, each of which stores the assigned object and at once raises
 * its matching event with it, on the thread that made the assignment. Assigning the same value
 * again still raises the event. No getter exists, so the stored objects are only handed to
 * subscribers.
 */
namespace RenviDex
{
    public class MsgListObserver
    {
        public delegate void AskRcvAckDelegate(object aRcvAck);

        public event AskRcvAckDelegate AskRcvAckChanged;
        
        private object _askRcvAck;
        
        public object AskRcvAck
        {
            set
            {
                _askRcvAck = value;
                // The setter raises the event directly; with no subscriber attached nothing is
                // called.
                if (AskRcvAckChanged != null)
                    AskRcvAckChanged(_askRcvAck);
            }
        }

        public delegate void AskRcvRespDelegate(object aRcvResp);

        public event AskRcvRespDelegate AskRcvRespChanged;

        private object _askRcvResp;

        public object AskRcvResp
        {
            set
            {
                _askRcvResp = value;
                if (AskRcvRespChanged != null)
                    AskRcvRespChanged(_askRcvResp);
            }
        }
    }
}
