// Prints the header of a .plx file as the library's reader gives it.
// Usage (with a display; headless, under xvfb-run -a): mono PlxHeader.exe session.plx
using System;
using System.Windows.Forms;
using ClassLibraryShared;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: PlxHeader <file.plx>");
            return 2;
        }

        var header = new RichTextBox();
        if (!new DataFilesPlexon().ReadDisplayAllHeaders(null, header, args[0], new FileBase.SelectiveLoadParameters()))
            return 1;
        Console.WriteLine(header.Text);
        return 0;
    }
}
