/*
 * Finds and loads the oboe.managed.core assembly and the dependencies it pulls in. The static
 * constructor runs once, on first use of the type. It creates the dependency load context, picks
 * the directory that matches the runtime, hooks AssemblyResolve, then loads the core assembly and
 * invokes its initializer by reflection. The directory must be chosen before the resolver is
 * hooked, since the resolver builds file paths from OboeManagedDirectory. Creating an instance, as
 * TraceManager does, only triggers this static setup.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace ValvaVio.OboeManaged
{
   public class DynamicLoader
   {
      /// <summary>
      /// Appended to the simple name so Assembly.Load requests one exact strong-named identity.
      /// </summary>
      internal static readonly string ASSEMBLY_INFO = ", Version=4.3.1.0, Culture=neutral, PublicKeyToken=0f268bfac2721a2c";

      internal static readonly string OBOE_MANAGED_ASSEMBLY = "oboe.managed.core" + ASSEMBLY_INFO;

      internal static readonly string NETCOREAPP31_DIR = "netcoreapp3.1";
      internal static readonly string NETSTANDARD20_DIR = "netstandard2.0";
      internal static string OboeManagedDirectory { get; }

      static DynamicLoader()
      {
         // Set before the resolver is hooked, because the resolver loads every non-core dependency
         // into this context.
         DependencyLoadContext = new OboeManagedAssemblyLoadContext();
         OboeManagedDirectory = DynamicLoader.GetOboeManagedDirectory();
         // Hooked before LoadOboeManagedAssembly so that its Assembly.Load can be satisfied from
         // OboeManagedDirectory when normal probing fails.
         AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve_OboeManagedDependencies;
         LoadOboeManagedAssembly();
      }

      private static void LoadOboeManagedAssembly()
      {
         try
         {
            Assembly oboe = Assembly.Load(DynamicLoader.OBOE_MANAGED_ASSEMBLY);
            if (oboe != null)
            {
               // A missing type or Initialize method leaves the assembly loaded but uninitialized,
               // and no error is reported.
               MethodInfo initialize = oboe.GetType("ValvaVio.Instrumentation.Internal.OboeInit")?.GetRuntimeMethod("Initialize", new Type[0]);
               if (initialize == null)
                  return;
               initialize.Invoke(null, null);
            }
         }
         catch (Exception ex)
         {
            // Load and initializer failures are printed and swallowed, so the static constructor
            // does not throw.
            Console.WriteLine("Exception: {0}", ex.Message);
         }
      }

      internal static AssemblyLoadContext DependencyLoadContext { get; }

      private static string GetOboeManagedDirectory()
      {
         string net_preferred_dir = DynamicLoader.NETSTANDARD20_DIR;
         Version ver = Environment.Version;
         // For example, runtime 6.0 picks netcoreapp3.1 (Major at least 5), while 3.0 keeps
         // netstandard2.0 (Minor below 1).
         if ((ver.Major == 3 && ver.Minor >= 1) || (ver.Major >= 5))
            net_preferred_dir = DynamicLoader.NETCOREAPP31_DIR;

         // give highest priority to environment variable VALVAVIO_HOME_APM_DOTNET, setting base of any net* directories.
         string env_dir = Environment.GetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET") ?? string.Empty;
         // Candidates are tried in order (home variable, bitness-specific profiler path, generic
         // profiler path, folder beside the SDK), and each is returned only if it exists.
         if (!string.IsNullOrEmpty(env_dir))
         {
            var oboeDepsDir = Path.Combine(env_dir, net_preferred_dir);
            if (Directory.Exists(oboeDepsDir))
               return oboeDepsDir;
         }

         // next, try to find the directory the profiler is in.
         env_dir = Environment.GetEnvironmentVariable(IntPtr.Size == 8 ? "CORECLR_PROFILER_PATH_64" : "CORECLR_PROFILER_PATH_32") ?? string.Empty;
         if (!string.IsNullOrEmpty(env_dir))
         {
            // The profiler variable names a file; the base is the parent of its directory, e.g.
            // a/b/native/profiler.so becomes a/b/netcoreapp3.1.
            var oboeDepsDir = Path.Combine(Directory.GetParent(Path.GetDirectoryName(env_dir)).FullName, net_preferred_dir);
            if (Directory.Exists(oboeDepsDir))
               return oboeDepsDir;
         }

         // Reached only when the bitness-specific variable is unset or its directory is missing.
         env_dir = Environment.GetEnvironmentVariable("CORECLR_PROFILER_PATH") ?? string.Empty;
         if (!string.IsNullOrEmpty(env_dir))
         {
            var oboeDepsDir = Path.Combine(Directory.GetParent(Path.GetDirectoryName(env_dir)).FullName, net_preferred_dir);
            if (Directory.Exists(oboeDepsDir))
               return oboeDepsDir;
         }

         // Last resort is an "ValvaVio" folder beside this SDK assembly.
         string path = Path.GetDirectoryName(new Uri(typeof(DynamicLoader).Assembly.CodeBase).LocalPath);
         // CodeBase gives this SDK assembly's location as a URI, and LocalPath turns it into a
         // file path; the candidate is that directory plus ValvaVio plus the net directory.
         var fullDir = Path.Combine(path, Path.Combine("ValvaVio", net_preferred_dir));
         if (Directory.Exists(fullDir))
            return fullDir;

         // Empty means nothing was found; the resolver then combines an empty base with the file
         // name, so it probes relative to the current directory.
         return string.Empty;
      }

      private static Assembly AssemblyResolve_OboeManagedDependencies(object sender, ResolveEventArgs args)
      {
         AssemblyName aname = new AssemblyName(args.Name);

         // Resource lookups for the core library return null at once, without probing the disk.
         if (string.Equals(aname.Name, "System.Private.CoreLib.resources", StringComparison.OrdinalIgnoreCase))
            return null;

         string fname = Path.Combine(OboeManagedDirectory, aname.Name + ".dll");
         // check by name. oboe.managed is already loaded in the common load context, so don't try to load it again
         if (aname.Name.Equals("oboe.managed.core", StringComparison.OrdinalIgnoreCase) || aname.Name.StartsWith("ValvaVio", StringComparison.OrdinalIgnoreCase))
         {
            // The core and ValvaVio assemblies load into the default context, so types shared
            // with this SDK keep the same identity.
            if (File.Exists(fname))
               return Assembly.LoadFrom(fname);
            // otherwise fall through to next AssemblyResolve event handler.
         }

         // check for any other assemblies
         if (File.Exists(fname))
            return DynamicLoader.DependencyLoadContext.LoadFromAssemblyPath(fname);

         // Null lets the next AssemblyResolve handler, or the normal load failure, take over.
         return null;
      }
   }

   /// <summary>
   /// Load returning null hands each request back to default resolution, so only assemblies loaded
   /// by explicit path end up in this context.
   /// </summary>
   internal class OboeManagedAssemblyLoadContext : AssemblyLoadContext
   {
      protected override Assembly Load(AssemblyName assemblyName)
      {
         return null;
      }
   }
}
