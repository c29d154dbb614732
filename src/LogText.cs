/*
 * Pairs a line of text with the color it is drawn in.
 */
namespace CSharpSDL2Test
{
    public class LogText
    {
        public string text;
        public EZSDL_Color color;

        public LogText(string text, EZSDL_Color color)
        {
            this.text = text;
            this.color = color;
        }
    }
}
