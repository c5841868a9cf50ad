// Stand-in for the app's back end and a small sample web site (stubs/Server), on 127.0.0.1.
// dotnet run --project stubs/Server [-- --port 8085] [--data DIR]: http on PORT, https on PORT+1.
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

public static class Program
{
	public static async Task Main (string[] args)
	{
		int port = 8085;
		string data = null;
		for (int i = 0; i + 1 < args.Length; i++) {
			if (args [i] == "--port")
				port = int.Parse (args [i + 1]);
			else if (args [i] == "--data")
				data = args [i + 1];
		}
		var app = await StandInServer.StartAsync (port, data);
		Console.WriteLine ("stand-in server: http://127.0.0.1:{0}/ and https://127.0.0.1:{1}/ (Ctrl+C stops it)", port, port + 1);
		await app.WaitForShutdownAsync ();
	}
}
