// The host's command line: dotnet run --project host -- [--seed N] [--with lethalconfig,coroner,companymod] [--pegasus-selftest]
using System;
using System.IO;

public static class Program
{
    public static int Main(string[] args)
    {
        using var s = new Session(args, Directory.GetCurrentDirectory());
        Console.Write(s.Said());
        if (s.SelfTest)
        {
            s.RunSelfTest();
            Console.Write(s.Said());
            return 0;
        }
        for (string line; (line = Console.ReadLine()) != null;)
        {
            Console.WriteLine("> " + line);
            Console.Write(s.Run(line));
        }
        return 0;
    }
}
