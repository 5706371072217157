// Stand-in for RustDesk and its installer, so that EvsaVan can install, query and remove it here.
// It is not RustDesk: it only keeps an ID. Its version is the one that EvsaVan reports.
using System.Reflection;

string place = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk");
string idFile = Path.Combine(place, "id");
switch (args.FirstOrDefault())
{
    case "--silent-install":
        Directory.CreateDirectory(place);
        File.Copy(Assembly.GetEntryAssembly()!.Location, Path.Combine(place, "rustdesk.exe"), true);
        File.WriteAllText(idFile, new Random().Next(100000000, 1000000000).ToString());
        return 0;
    case "--get-id":
        Console.WriteLine(File.ReadAllText(idFile));
        return 0;
    case "--uninstall":
        Directory.Delete(place, true);
        return 0;
    default:
        Console.Error.WriteLine("Uso: rustdesk --silent-install | --get-id | --uninstall");
        return 1;
}
