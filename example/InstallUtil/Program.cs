// Example host: does InstallUtil's part for an installer assembly, since Mono's installutil runs installers with
// no parameters and keeps no state. Usage: InstallUtil.exe [/u] [/name=value ...] assembly.dll
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

static class Program
{
    static void Main(string[] args)
    {
        // "/u" anywhere in the arguments selects uninstall. The assembly is the last argument that
        // does not start with "/": for example, "/u /site=x a.dll" uninstalls a.dll with the
        // parameter site=x.
        bool uninstall = args.Contains("/u");
        string assembly = Path.GetFullPath(args.Last(a => !a.StartsWith("/")));
        // The state file sits next to the assembly, so C:\a\b.dll uses C:\a\b.InstallState.
        // Install writes it, and uninstall reads it and then deletes it; an uninstall without it
        // fails in File.OpenRead.
        string stateFile = Path.ChangeExtension(assembly, ".InstallState");
        InstallContext context = new InstallContext();
        foreach (string arg in args.Where(a => a.StartsWith("/") && a.Contains("=")))
            context.Parameters[arg.Substring(1, arg.IndexOf('=') - 1)] = arg.Substring(arg.IndexOf('=') + 1);
        BinaryFormatter formatter = new BinaryFormatter();
        Hashtable states = new Hashtable();
        if (uninstall)
            using (Stream file = File.OpenRead(stateFile))
                states = (Hashtable)formatter.Deserialize(file);
        // Only exported types that derive from Installer and carry RunInstaller(true) are run.
        foreach (Type type in Assembly.LoadFrom(assembly).GetExportedTypes()
            .Where(t => typeof(Installer).IsAssignableFrom(t) && t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true))
        {
            Installer installer = (Installer)Activator.CreateInstance(type);
            installer.Context = context;
            if (uninstall)
            {
                // Saved states are keyed by the type's full name, so a type that was not installed
                // before gets a null state.
                installer.Uninstall((IDictionary)states[type.FullName]);
                continue;
            }
            Hashtable state = new Hashtable();
            states[type.FullName] = state;
            // If Install fails, only that installer rolls back, and the exception leaves Main
            // before the state file is written. Installers that already committed stay installed.
            try
            {
                installer.Install(state);
            }
            catch
            {
                installer.Rollback(state);
                throw;
            }
            installer.Commit(state);
        }
        if (uninstall)
            File.Delete(stateFile);
        else
            using (Stream file = File.Create(stateFile))
                formatter.Serialize(file, states);
    }
}
