/*
 * Runs winsdksetup.exe from the program's own directory through cmd.exe to install the signing
 * tools quietly, printing the error and the manual command if launching fails.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Resources;

class Program
{
    static void Main(string[] args)
    {
        String arguments;
        // The installer is expected beside this executable, in the directory of the path the
        // program was started with.
        String path = System.IO.Path.GetDirectoryName(System.Environment.GetCommandLineArgs()[0]);
        // With /c, cmd runs the command and exits, and the quotes keep a path with spaces as one
        // argument.
        arguments = @"/c " + "" + "\"" + path + "\\" + "winsdksetup.exe\"" + " /features OptionId.SigningTools /q /norestart";
        try
        {
            // This returns once cmd starts, and the installer's result is never awaited or
            // checked.
            var process = Process.Start("C:\\WINDOWS\\System32\\CMD.exe", arguments);
        }
        catch (Win32Exception ex)
        {
            Console.WriteLine("Following error occured while installing signtool.exe \n" + ex.Message);
            Console.WriteLine("Please run the following command manually: \"" + path + "\\" + "winsdksetup.exe\" /features OptionId.SigningTools /q /norestart");
        }
        catch (Exception e)
        {
            Console.WriteLine("Following error occured while installing signtool.exe \n" + e.Message);
            Console.WriteLine("Please run the following command manually: \"" + path + "\\" + "winsdksetup.exe\" /features OptionId.SigningTools /q /norestart");
        }
    }
}
