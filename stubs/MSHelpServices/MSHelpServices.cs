// Stand-in for the Windows Help 2 registry (the COM types of MSHelpServices), which exists
// only on Windows. It holds only the types and members that PelvoRia.cs calls.
//
// The registry is a plain text file, one entry a line, tab-separated, its kind first:
//   Namespace    name, collection, description
//   HelpFileSet  the eleven values given to RegisterHelpFileSet
//   PlugIn       target namespace, target help file set, namespace, .HxT, .HxA or empty
//   Filter       namespace, name, query
// Its path is the environment variable HX_REGISTRY, else HxRegistry.txt beside this assembly.
// A missing file is an empty registry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MSHelpServices
{
    public enum HxRegisterSession_InterfaceType
    {
        HxRegisterSession_IHxRegister,
        HxRegisterSession_IHxFilters,
        HxRegisterSession_IHxPlugIn
    }

    public enum HxRegNamespacePropId
    {
        HxRegNamespaceName
    }

    public interface HxRegisterSession
    {
        void CreateTransaction(string TransactionId);
        object GetRegistrationObject(HxRegisterSession_InterfaceType InterfaceType);
        void RevertTransaction();
        void CommitTransaction();
    }

    public interface IHxRegister
    {
        bool IsNamespace(string Namespace);
        void RegisterNamespace(string Namespace, string Collection, string Description);
        void RegisterHelpFileSet(string Namespace, string FileSet, int Lcid, string File1, string File2,
            string File3, string File4, int Value1, int Value2, int Value3, int Value4);
        void RemoveNamespace(string Namespace);
    }

    public interface IHxPlugIn
    {
        void RegisterHelpPlugIn(string TargetNamespace, string TargetFileSet, string Namespace, string HxT,
            string HxA, int Options);
        void RemoveHelpPlugIn(string TargetNamespace, string TargetFileSet, string Namespace, string HxT,
            string HxA);
    }

    public interface IHxFilters
    {
        void SetNamespace(string Namespace);
        void RegisterFilter(string Name, string Query);
        void RemoveFilter(string Name);
    }

    public interface HxRegistryWalker
    {
        IHxRegNamespaceList get_RegisteredNamespaceList(string Filter);
    }

    public interface IHxRegNamespaceList : IEnumerable
    {
    }

    public interface IHxRegNamespace
    {
        object GetProperty(HxRegNamespacePropId PropId);
    }

    /// <summary>
    /// The registry file: each entry is the fields of one line.
    /// </summary>
    static class HxRegistryFile
    {
        static string FilePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("HX_REGISTRY")
                    ?? Path.Combine(Path.GetDirectoryName(typeof(HxRegistryFile).Assembly.Location), "HxRegistry.txt");
            }
        }

        public static List<string[]> Read()
        {
            if (!File.Exists(FilePath))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(FilePath).Select(Line => Line.Split('\t')).ToList();
        }

        public static void Write(List<string[]> Entries)
        {
            File.WriteAllLines(FilePath, Entries.Select(Entry => string.Join("\t", Entry)));
        }
    }

    /// <summary>
    /// A session is its own registration object of every kind. Changes are kept in the session
    /// from CreateTransaction until CommitTransaction writes them.
    /// </summary>
    public class HxRegisterSessionClass : HxRegisterSession, IHxRegister, IHxPlugIn, IHxFilters
    {
        List<string[]> Snapshot = new List<string[]>();
        List<string[]> Entries = new List<string[]>();
        string FilterNamespace;

        public void CreateTransaction(string TransactionId)
        {
            Snapshot = HxRegistryFile.Read();
            Entries = new List<string[]>(Snapshot);
        }

        public object GetRegistrationObject(HxRegisterSession_InterfaceType InterfaceType)
        {
            // Each object handed out stands for a new one: a filters object is bound to no namespace yet.
            FilterNamespace = null;
            return this;
        }

        public void RevertTransaction()
        {
            Entries = new List<string[]>(Snapshot);
        }

        public void CommitTransaction()
        {
            HxRegistryFile.Write(Entries);
        }

        /// <summary>
        /// The index of the first entry whose leading fields are Key, else -1.
        /// </summary>
        int Find(params string[] Key)
        {
            return Entries.FindIndex(Entry => Entry.Length >= Key.Length && Key.SequenceEqual(Entry.Take(Key.Length)));
        }

        void Remove(string What, params string[] Key)
        {
            int Index = Find(Key);
            if (Index == -1)
            {
                throw new COMException(What + " is not registered: " + string.Join(" ", Key.Skip(1)));
            }
            Entries.RemoveAt(Index);
        }

        void RequireNamespace(string Namespace)
        {
            if (!IsNamespace(Namespace))
            {
                throw new COMException("Namespace is not registered: " + Namespace);
            }
        }

        public bool IsNamespace(string Namespace)
        {
            return Find("Namespace", Namespace) != -1;
        }

        public void RegisterNamespace(string Namespace, string Collection, string Description)
        {
            if (IsNamespace(Namespace))
            {
                throw new COMException("Namespace is already registered: " + Namespace);
            }
            Entries.Add(new[] { "Namespace", Namespace, Collection, Description });
        }

        public void RegisterHelpFileSet(string Namespace, string FileSet, int Lcid, string File1, string File2,
            string File3, string File4, int Value1, int Value2, int Value3, int Value4)
        {
            RequireNamespace(Namespace);
            Entries.Add(new[] { "HelpFileSet", Namespace, FileSet, Lcid.ToString(), File1, File2, File3, File4,
                Value1.ToString(), Value2.ToString(), Value3.ToString(), Value4.ToString() });
        }

        public void RemoveNamespace(string Namespace)
        {
            RequireNamespace(Namespace);
            // Its help file sets and filters go with it.
            Entries.RemoveAll(Entry => (Entry[0] == "Namespace" || Entry[0] == "HelpFileSet" || Entry[0] == "Filter")
                && Entry[1] == Namespace);
        }

        public void RegisterHelpPlugIn(string TargetNamespace, string TargetFileSet, string Namespace, string HxT,
            string HxA, int Options)
        {
            RequireNamespace(TargetNamespace);
            Entries.Add(new[] { "PlugIn", TargetNamespace, TargetFileSet, Namespace, HxT, HxA ?? "" });
        }

        public void RemoveHelpPlugIn(string TargetNamespace, string TargetFileSet, string Namespace, string HxT,
            string HxA)
        {
            Remove("Plug-in", "PlugIn", TargetNamespace, TargetFileSet, Namespace, HxT, HxA ?? "");
        }

        public void SetNamespace(string Namespace)
        {
            RequireNamespace(Namespace);
            FilterNamespace = Namespace;
        }

        public void RegisterFilter(string Name, string Query)
        {
            if (FilterNamespace == null)
            {
                throw new COMException("SetNamespace was not called");
            }
            Entries.Add(new[] { "Filter", FilterNamespace, Name, Query });
        }

        public void RemoveFilter(string Name)
        {
            Remove("Filter", "Filter", FilterNamespace, Name);
        }
    }

    public class HxRegistryWalkerClass : HxRegistryWalker
    {
        public IHxRegNamespaceList get_RegisteredNamespaceList(string Filter)
        {
            HxRegNamespaceList List = new HxRegNamespaceList();
            List.AddRange(HxRegistryFile.Read().Where(Entry => Entry[0] == "Namespace").Select(Entry => new HxRegNamespace(Entry[1])));
            return List;
        }
    }

    class HxRegNamespaceList : List<IHxRegNamespace>, IHxRegNamespaceList
    {
    }

    class HxRegNamespace : IHxRegNamespace
    {
        readonly string Name;

        public HxRegNamespace(string Name)
        {
            this.Name = Name;
        }

        public object GetProperty(HxRegNamespacePropId PropId)
        {
            return Name;
        }
    }
}
