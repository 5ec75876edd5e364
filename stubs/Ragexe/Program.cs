// Stand-in for the game client (Ragexe.exe), which this machine cannot have: it prints the
// arguments the launcher started it with.
Console.WriteLine("Ragexe stand-in started with arguments: " + string.Join(" ", args));
