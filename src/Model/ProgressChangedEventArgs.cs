/*
 * Event data that carries one progress message, such as login progress text.
 */
using System;

namespace WeighbridgeModule.Model
{
    internal class ProgressChangedEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
