/*
 * Each read of Value advances the number before returning it. The first read gives 0x12, reads go
 * up to 0x7B, then wrap to 0x11, and so on. Reading twice for one frame uses up two numbers.
 */
using System;

namespace RenviDex.TransportLayer
{
    public class FrameNumber
    {
        private const byte HIGHEST_FRAME_NUM = 0x7B;
        private const byte LOWEST_FRAME_NUM = 0x11;

        private byte frameNumber = LOWEST_FRAME_NUM;

        public FrameNumber()
        {
        }

        public Byte Value
        {
            get 
            {
                if (frameNumber == HIGHEST_FRAME_NUM)
                {
                    frameNumber = LOWEST_FRAME_NUM;
                }
                else
                {
                    frameNumber++;
                }
                return frameNumber;
            }
        }
   }
}
