using GalmeRel.Core.Models;

namespace GalmeRel.Migration;

public static class Program
{
    public static int RunSdfImport(string sdfPath, string dbPath, string? sdfPassword) => throw new NotImplementedException();

    public static DataKNahrazeni SpocitejDataKNahrazeni(string dbPath) => throw new NotImplementedException();

    public static int RunDemoSeed(string dbPath) => throw new NotImplementedException();
}
