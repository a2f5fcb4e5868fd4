// Stand-in for the product's installer (and the small package's aplicador): a host
// program, not rebuilt. It only writes the arguments it was started with, tab-separated,
// as one line of `instalador.txt` in the folder it runs in (the updater's `descargas`).
using System.IO;

internal static class Instalador
{
    private static void Main(string[] args)
    {
        File.AppendAllText("instalador.txt", string.Join("\t", args) + "\n");
    }
}
