using System;

namespace Brimerel.TriPlusII.Utilities
{
    public delegate void DataEventHandler(object sender, DataEventArgs args);

    /// <summary>
    /// A named piece of data. OutData carries the receiver's reply back to the raiser.
    /// </summary>
    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(string name, object data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; private set; }
        public object Data { get; private set; }
        public object OutData { get; set; }
    }
}
