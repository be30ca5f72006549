/*
 * Writes log lines to the console. Each level method prints the logger's name, a slash, its letter
 * (V, D, I, W or E), a bracket and a tab, then the message, such as "TsReader/E]" followed by the
 * text.
 */
namespace TsReader_SDK
{
    public class TsLogger
    {
        public TsLogger(string name)
        {
            _name = name;
        }

        public void V(string msg)
        {
            System.Console.WriteLine($"{_name}/V]\t{msg}");
        }

        public void D(string msg)
        {
            System.Console.WriteLine($"{_name}/D]\t{msg}");
        }

        public void I(string msg)
        {
            System.Console.WriteLine($"{_name}/I]\t{msg}");
        }

        public void W(string msg)
        {
            System.Console.WriteLine($"{_name}/W]\t{msg}");
        }

        public void E(string msg)
        {
            System.Console.WriteLine($"{_name}/E]\t{msg}");
        }

        private readonly string _name;
    }
}
