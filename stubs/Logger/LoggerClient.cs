// Stand-in for the maker's Logger library, which no registry serves: each call writes one line
// with its level to standard error.
using System;

namespace Logger {

	public class LoggerClient {
		public static readonly LoggerClient Log = new LoggerClient();

		// Methods
		public void LogInformation(string source, string message)
		{
			Console.Error.WriteLine("Information " + source + ": " + message);
		}

		public void LogError(string source, string message)
		{
			Console.Error.WriteLine("Error " + source + ": " + message);
		}
	}
}
