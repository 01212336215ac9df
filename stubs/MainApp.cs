// Stand-in for the main program that the updater replaces: it only says that it started.
using System;
class MainApp
{
	static void Main()
	{
		Console.WriteLine("MainApp 1.0.1 started");
	}
}
