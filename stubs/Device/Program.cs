// Stand-in phone's console (stubs/Device): boots the app and runs the user's commands from standard input.
using System;

namespace StandIn.Device
{
	public static class Program
	{
		public static int Main (string[] args)
		{
			string data = "phone-data";
			for (int i = 0; i < args.Length - 1; i++)
				if (args [i] == "--data")
					data = args [i + 1];
			var phone = new Phone (data);
			phone.Start ();
			string line;
			while (!phone.Quit && (line = Console.ReadLine ()) != null) {
				if (string.IsNullOrWhiteSpace (line))
					continue;
				Console.WriteLine ("> " + line.Trim ());
				phone.Run (line);
			}
			return 0;
		}
	}
}
