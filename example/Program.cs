using System;
using System.IO;

var folder = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "data");
Host.Start(Path.GetFullPath(folder));
for (int i = 0; i < 50; i++) Host.Frame();
foreach (var l in Host.Log) Console.WriteLine(l);
