/*
 * Routes file and directory access through static methods of StardewModdingAPI.ModFiles when an
 * already loaded StardewModdingAPI assembly provides them, and through System.IO otherwise. Each
 * operation is bound to a delegate once, when the type initializes. Bind looks up a public static
 * method by name and falls back to the given System.IO function when the type or method is absent.
 * ReadAllLines and the Get methods are built on the bound OpenRead and enumerators, so they read
 * from the same source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DalroVel.Shared {
	/// <summary>Reads files through SMAPI's ModFiles API when it is available, otherwise straight from the file system.</summary>
	internal static class PackageFiles {
		/// <summary>
		/// Only assemblies already loaded at type initialization are searched. If none is named
		/// StardewModdingAPI, or that assembly lacks the type, Api is null and every binding uses
		/// its fallback.
		/// </summary>
		private static readonly Type? Api = AppDomain.CurrentDomain.GetAssemblies()
			.FirstOrDefault(assembly => assembly.GetName().Name == "StardewModdingAPI")?.GetType("StardewModdingAPI.ModFiles");
		/// <summary>
		/// When ModFiles has no such method, no path counts as an archive path.
		/// </summary>
		private static readonly Func<string, bool> ArchiveImpl = Bind<Func<string, bool>>("IsArchivePath", _ => false);
		private static readonly Func<string, bool> ExistsImpl = Bind<Func<string, bool>>("FileExists", System.IO.File.Exists);
		private static readonly Func<string, bool> DirectoryImpl = Bind<Func<string, bool>>("DirectoryExists", System.IO.Directory.Exists);
		private static readonly Func<string, string> TextImpl = Bind<Func<string, string>>("ReadAllText", System.IO.File.ReadAllText);
		private static readonly Func<string, byte[]> BytesImpl = Bind<Func<string, byte[]>>("ReadAllBytes", System.IO.File.ReadAllBytes);
		private static readonly Func<string, System.IO.Stream> StreamImpl = Bind<Func<string, System.IO.Stream>>("OpenRead", path => System.IO.File.OpenRead(path));
		private static readonly Func<string, string, System.IO.SearchOption, IEnumerable<string>> FilesImpl = Bind<Func<string, string, System.IO.SearchOption, IEnumerable<string>>>("EnumerateFiles", System.IO.Directory.EnumerateFiles);
		private static readonly Func<string, string, System.IO.SearchOption, IEnumerable<string>> DirectoriesImpl = Bind<Func<string, string, System.IO.SearchOption, IEnumerable<string>>>("EnumerateDirectories", System.IO.Directory.EnumerateDirectories);
		private static readonly Func<string, Assembly> AssemblyImpl = Bind<Func<string, Assembly>>("LoadAssembly", Assembly.LoadFrom);

		public static bool FileExists(string path) => ExistsImpl(path);
		public static bool IsArchivePath(string path) => ArchiveImpl(path);
		public static bool DirectoryExists(string path) => DirectoryImpl(path);
		public static string ReadAllText(string path) => TextImpl(path);

		public static string[] ReadAllLines(string path) {
			var result = new List<string>();
			// Lines are read through OpenRead rather than the bound text reader, so they come from
			// whatever source OpenRead is bound to. Disposing the reader also closes the stream.
			using var reader = new System.IO.StreamReader(OpenRead(path));
			while (reader.ReadLine() is { } line)
				result.Add(line);
			return result.ToArray();
		}

		public static byte[] ReadAllBytes(string path) => BytesImpl(path);
		public static System.IO.Stream OpenRead(string path) => StreamImpl(path);
		public static Assembly LoadAssembly(string path) => AssemblyImpl(path);
		public static IEnumerable<string> EnumerateFiles(string path, string pattern = "*", System.IO.SearchOption search = System.IO.SearchOption.TopDirectoryOnly)
			=> FilesImpl(path, pattern, search);
		public static IEnumerable<string> EnumerateDirectories(string path, string pattern = "*", System.IO.SearchOption search = System.IO.SearchOption.TopDirectoryOnly)
			=> DirectoriesImpl(path, pattern, search);
		public static string[] GetFiles(string path, string pattern = "*", System.IO.SearchOption search = System.IO.SearchOption.TopDirectoryOnly)
			=> EnumerateFiles(path, pattern, search).ToArray();
		public static string[] GetDirectories(string path, string pattern = "*", System.IO.SearchOption search = System.IO.SearchOption.TopDirectoryOnly)
			=> EnumerateDirectories(path, pattern, search).ToArray();

		private static T Bind<T>(string name, T fallback) where T : class {
			var method = Api?.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
			// CreateDelegate throws if a same-named method's signature does not match T, so such a
			// method makes type initialization fail instead of falling back.
			return method is null ? fallback : (T)(object)method.CreateDelegate(typeof(T));
		}
	}
}
