using System;

namespace RenviDex.MessageSerialization.DataBody
{
    /// <summary>
    /// This holds the command byte that DataBody writes at offset 0 of every serialized body.
    /// </summary>
    public class Command
    {
        private Byte command;

        public Command()
        {

        }

        /// <summary>
        /// Gets or sets the command value.
        /// </summary>
        public Byte Value
        {
            get { return command; }
            set { command = value; }
        }
    }
}
