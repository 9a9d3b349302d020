// Stand-in for the game client "CYLAREL OT SERVER.exe": prints its working folder and exits with code 7.
class Client{static int Main(){System.Console.WriteLine("CYLAREL OT SERVER em "+System.Environment.CurrentDirectory);return 7;}}
