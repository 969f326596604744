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
                // The setter raises the event directly, so with no subscriber attached it throws
                // NullReferenceException.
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
                AskRcvRespChanged(_askRcvResp);
            }
        }
    }
}
