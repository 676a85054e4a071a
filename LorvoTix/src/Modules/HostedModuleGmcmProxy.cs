/*
 * Wraps an API object in a runtime proxy of a given interface, so that any manifest argument
 * passed to it is replaced by a derived manifest for one module. Wrap uses reflection to build
 * WrapTyped for the interface type, and WrapTyped creates the DispatchProxy and sets its target
 * and substitute manifest. The derived manifest copies the parent's values except for a
 * module-suffixed name and unique ID. Every later call then goes through Invoke to the wrapped
 * object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using StardewModdingAPI;

namespace DalroVel.Modules {
	/// <summary>Presents each hosted module as its own mod to GenericModConfigMenu by replacing its manifest in Add calls.</summary>
	public static class HostedModuleGmcmProxy {
		public const string GenericModConfigMenuId = "spacechase0.GenericModConfigMenu";

		public static object Wrap(object api, Type interfaceType, IManifest parentManifest, string moduleKey) {
			// Reflection is needed because the interface is known only as a Type at runtime, while
			// DispatchProxy.Create takes it as a type parameter.
			var method = typeof(HostedModuleGmcmProxy).GetMethod(nameof(WrapTyped), BindingFlags.NonPublic | BindingFlags.Static)!
				.MakeGenericMethod(interfaceType);
			return method.Invoke(null, new object[] { api, parentManifest, moduleKey })!;
		}

		private static object WrapTyped<TApi>(object api, IManifest parentManifest, string moduleKey) where TApi : class {
			var proxy = System.Reflection.DispatchProxy.Create<TApi, GmcmApiDispatchProxy>();
			// The proxy returned as TApi is also a GmcmApiDispatchProxy instance, so casting
			// through object gives access to its fields.
			var it = (GmcmApiDispatchProxy)(object)proxy;
			it.Inner = api;
			it.Manifest = new HostedModuleConfigManifest(parentManifest, moduleKey);
			return proxy;
		}

		private sealed class HostedModuleConfigManifest : IManifest {
			private readonly IManifest Parent;
			public HostedModuleConfigManifest(IManifest parent, string moduleKey) {
				Parent = parent;
				// For example, parent name "Pack" and key "Fish" give "Pack — Fish" and a UniqueID
				// of the parent ID plus ".Module.Fish", which keeps module IDs distinct.
				Name = parent.Name + " — " + moduleKey;
				UniqueID = parent.UniqueID + ".Module." + moduleKey;
			}
			public string Name { get; }
			public string UniqueID { get; }
			public string Description => Parent.Description;
			public string Author => Parent.Author;
			public ISemanticVersion Version => Parent.Version;
			public ISemanticVersion? MinimumApiVersion => Parent.MinimumApiVersion;
			public ISemanticVersion? MinimumGameVersion => Parent.MinimumGameVersion;
			public string EntryDll => Parent.EntryDll;
			public IManifestContentPackFor? ContentPackFor => Parent.ContentPackFor;
			public IManifestDependency[] Dependencies => Parent.Dependencies;
			public string[]? UpdateKeys => Parent.UpdateKeys;
			public IDictionary<string, object?> ExtraFields => Parent.ExtraFields;
		}

		/// <summary>Forwards every call to the wrapped API, substituting the module manifest for any manifest argument.</summary>
		public class GmcmApiDispatchProxy : DispatchProxy {
			internal object Inner = null!;
			internal IManifest Manifest = null!;

			protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) {
				if (targetMethod is null)
					throw new MissingMethodException();
				// Arguments are matched by runtime type, so every IManifest argument is swapped,
				// whatever its position.
				if (args is not null)
					for (var i = 0; i < args.Length; i++)
						if (args[i] is IManifest)
							args[i] = Manifest;
				try {
					return targetMethod.Invoke(Inner, args);
				} catch (TargetInvocationException exception) when (exception.InnerException is not null) {
					// Rethrows the target's own exception with its stack trace instead of the
					// reflection wrapper; the throw after it is never reached.
					System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
					throw;
				}
			}
		}
	}
}
