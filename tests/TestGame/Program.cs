// Writes the test game to the folder given: dotnet run --project tests/TestGame -- <outdir>
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: TestGame <outdir>");
    return 2;
}
Console.WriteLine(TestGame.GameWriter.Write(Path.GetFullPath(args[0])));
return 0;
