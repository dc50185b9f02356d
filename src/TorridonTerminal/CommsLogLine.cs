namespace TorridonTerminal
{
    /// <summary>
    /// Object of an entry in the Comms Log
    /// </summary>
    public class CommsLogLine
    {
        /// <summary>
        /// Text Contained on the Line
        /// </summary>
        public string Text;
        /// <summary>
        /// Type of Line (Command, Response, Comment, Slef-Comment, Blank, Header)
        /// </summary>
        public CommsLogLine_Type Type;
        /// <summary>
        /// Creates CommsLogLine Object on Line Type and its contained text.
        /// </summary>
        /// <param name="Type">Line Type (Command, Response, Comment, Slef-Comment, Blank, Header)</param>
        /// <param name="Text">Text Contained on the Line</param>
        public CommsLogLine(CommsLogLine_Type Type, string Text)
        {
            // The text is stored exactly as given, so an empty or null line is kept as it is and
            // the log keeps every entry in the order it was added.
            this.Text = Text;
            this.Type = Type;
        }
    }
}
