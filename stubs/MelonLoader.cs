// Stand-in for the MelonLoader mod loader's API: loads melon assemblies, registers their melons,
// applies their Harmony patches, logs to the console and keeps a preferences category in a TOML file.
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }

        /// <summary>
        /// The author and download link are dropped, while MelonLoader's attribute keeps them as
        /// Author and DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }
    }

    public class MelonAssembly
    {
        public Assembly Assembly { get; }
        public string Hash { get; }
        public List<MelonBase> LoadedMelons { get; } = new();

        public MelonAssembly(Assembly assembly, string hash)
        {
            Assembly = assembly;
            Hash = hash;
        }

        /// <summary>
        /// Loads the assembly and creates one melon for each of its MelonInfo attributes.
        /// </summary>
        public static MelonAssembly LoadMelonAssembly(string filePath)
        {
            var result = new MelonAssembly(Assembly.LoadFrom(filePath), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(filePath))));
            foreach (var info in result.Assembly.GetCustomAttributes<MelonInfoAttribute>())
            {
                var melon = (MelonBase)Activator.CreateInstance(info.SystemType, true);
                melon.Info = info;
                melon.MelonAssembly = result;
                result.LoadedMelons.Add(melon);
            }
            return result;
        }
    }

    public abstract class MelonBase
    {
        static readonly List<MelonBase> _registeredMelons = new();
        public static IReadOnlyList<MelonBase> RegisteredMelons => _registeredMelons;

        public MelonInfoAttribute Info { get; set; }
        public MelonAssembly MelonAssembly { get; set; }
        public abstract string MelonTypeName { get; }
        public MelonLogger.Instance LoggerInstance => new(Info.Name);

        public virtual void OnEarlyInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }

        public void Register()
        {
            _registeredMelons.Add(this);
            OnEarlyInitializeMelon();
            new Harmony(Info.Name).PatchAll(MelonAssembly.Assembly);
        }
    }

    public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
    {
        public static new IReadOnlyList<T> RegisteredMelons => MelonBase.RegisteredMelons.OfType<T>().ToList();
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod>
    {
        public override string MelonTypeName => "Mod";
    }

    public abstract class MelonPlugin : MelonTypeBase<MelonPlugin>
    {
        public override string MelonTypeName => "Plugin";
    }

    public static class MelonLogger
    {
        public class Instance
        {
            readonly string _name;

            public Instance(string name) => _name = name;

            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Msg($"Warning: {text}");
            public void BigError(string text) => Msg($"ERROR: {text}");
        }
    }

    public static class MelonPreferences
    {
        /// <summary>
        /// The category is only created, not recorded anywhere, unlike MelonLoader, which keeps
        /// every created category in its preferences list.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);
    }

    /// <summary>
    /// A category without entries: its file holds the category's TOML table header alone.
    /// </summary>
    public class MelonPreferences_Category
    {
        readonly string _identifier;
        string _filePath;

        internal MelonPreferences_Category(string identifier) => _identifier = identifier;

        public void SetFilePath(string filePath) => _filePath = filePath;

        /// <summary>
        /// The file is read and its text discarded, while MelonLoader parses it and sets the
        /// category's entries from it.
        /// </summary>
        public void LoadFromFile(bool printmsg = true)
        {
            // Without entries, nothing in the table is applied.
            File.ReadAllText(_filePath);
        }

        public void SaveToFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            File.WriteAllText(_filePath, $"[{_identifier}]\n");
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
