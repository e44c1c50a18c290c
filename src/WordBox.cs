namespace MatchSnap
{
    // A recognised word with the line it sits on and its height.
    public struct WordBox
    {
        public string Text;
        public int Line;
        /// <summary>
        /// A double, so fractional heights are kept unrounded.
        /// </summary>
        public double Height;

        public WordBox(string text, int line, double height)
        {
            Text = text;
            Line = line;
            Height = height;
        }
    }
}
