// Stand-in for the separate upgrade tool: waits for the program to exit, then unpacks the release
// archive it was handed over the folder it sits in (the program folder).
using System.Diagnostics;
using System.IO.Compression;

if (args.Length < 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: AmazTool ARCHIVE.zip");
    return 1;
}

var target = AppContext.BaseDirectory;
var deadline = DateTime.UtcNow.AddSeconds(30);
while (Process.GetProcessesByName("v2rayN.Desktop").Length > 0 && DateTime.UtcNow < deadline)
{
    Thread.Sleep(250);
}

ZipFile.ExtractToDirectory(args[0], target, overwriteFiles: true);
Console.WriteLine($"Unpacked {args[0]} over {target}");
return 0;
