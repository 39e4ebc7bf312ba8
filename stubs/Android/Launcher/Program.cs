// Stand-in for the phone's screen and touch: starts the app (dotnet run -- [FILE]) and reads commands, one a line,
// until quit or the end of input; after each it prints what happened.
using System;
using System.Globalization;
using System.Linq;

namespace AlviVik.Launcher
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var phone = new Phone();
            Console.WriteLine(phone.Start(args.FirstOrDefault()));
            for (string line; (line = Console.ReadLine()) != null;)
            {
                var words = line.Trim().Split(new[] { ' ' }, 2);
                var rest = words.Length > 1 ? words[1].Trim() : null;
                var arg = rest?.Split(' ') ?? new string[0];
                if (words[0] == "quit")
                    break;
                if (words[0] == "")
                    continue;
                if (Console.IsInputRedirected)
                    Console.WriteLine("> " + line.Trim());
                string output;
                try { output = Run(phone, words[0], rest, arg); }
                catch (Exception e) when (e is PhoneException || e is FormatException || e is IndexOutOfRangeException)
                {
                    output = "error: " + (e is PhoneException ? e.Message : "bad arguments for " + words[0]);
                }
                Console.WriteLine(output == "" ? "ok" : output);
            }
            phone.Stop();
        }

        static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        static string Run(Phone phone, string command, string rest, string[] arg)
        {
            switch (command)
            {
                case "show": return phone.Show();
                case "tap": return phone.Tap(arg[0], arg.Length > 1 ? Int(arg[1]) : (int?)null);
                case "menu": return phone.Menu(arg[0], Int(arg[1]), string.Join(" ", arg.Skip(2)));
                case "type": return phone.Type(arg[0], string.Join(" ", arg.Skip(1)));
                case "toggle": return phone.Toggle(arg[0]);
                case "swipe": return phone.Swipe(arg[0], double.Parse(arg[1], CultureInfo.InvariantCulture));
                case "tab": return phone.Tab(Int(arg[0]));
                case "answer": return phone.Answer(rest);
                case "back": return phone.Back();
                case "rotate": return phone.Rotate();
                case "wait": return phone.Wait(double.Parse(arg[0], CultureInfo.InvariantCulture));
                case "event": return phone.Event(arg[0][0]);
                case "device": return phone.Device(arg[0] == "on");
                case "bluetooth": return phone.Bluetooth(arg[0] == "on");
                case "sensor":
                    int? Count(string key) => arg.Where(a => a.StartsWith(key + "=")).Select(a => (int?)Int(a.Substring(2))).FirstOrDefault();
                    return phone.Sensor(Count("l"), Count("d"), Count("r"));
                default: throw new PhoneException("unknown command " + command);
            }
        }
    }
}
