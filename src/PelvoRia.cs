/*
 * Registers or unregisters a help collection with the Help 2 registry through the MSHelpServices
 * COM objects, driven by command-line switches. Main parses the switches into a project name,
 * target lists, filter lists, a base folder and a register/unregister mode. It then calls the
 * Register* methods in the order namespace, plugins, filters, or the Remove* methods in the
 * reverse order. Each of those methods runs its own registry transaction, which is committed on
 * success or reverted on an exception. Reg_Namespaces takes a single snapshot of registered
 * namespace names, which is used to decide which namespaces and plugin targets exist.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Runtime.InteropServices;
using MSHelpServices;

namespace PelvoRia
{
    /// <summary>
    /// Entry class; all state is local to Main and passed to the static helpers as arguments, so
    /// the helpers share nothing but the registry itself.
    /// </summary>
    class H2_Reg
    {
        /// <summary>
        /// Main runs on a single-threaded apartment thread, which is the apartment the
        /// MSHelpServices COM objects are created in here.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {

            // The registered-namespace list is read once, before any switch is parsed, so
            // namespaces registered later in this run are not in it.
            Reg_Namespaces RegNam = new Reg_Namespaces();

            string exePath = Assembly.GetEntryAssembly().Location;
            // AppPath starts as the executable's folder and is where every .HxS, .HxC, .HxT and
            // .HxA file is looked up unless /p: changes it.
            string AppPath = Path.GetDirectoryName(exePath);

            string ProjectName = null;
            string FilterArgs = null;
            string[] ArrFilterArgs = null;
            // A '/' inside an /i: or /f: value splits it into several items, and each item is
            // split again on '|' by the helper it is passed to; "/i:A|B/C" gives items "A|B" and
            // "C", so targets A, B and C.
            char[] Separators = { '/' };
            string TargetArgs = null;
            string[] ArrTargetArgs = null;
            string TmpPath = null;
            // Register is the default mode; when /r and /u both appear, the last one wins.
            bool Mode = true;

            // With no arguments nothing is registered or removed, although the namespace snapshot
            // above has already been taken.
            if (args.Length != 0)
            {
                foreach (string arg in args)
                {
                    // Prefix matching means any argument beginning with "/r", such as "/register",
                    // sets register mode, and arguments that match no prefix are ignored.
                    if (arg.StartsWith("/r"))
                    {
                        Mode = true;
                    }
                    else if (arg.StartsWith("/u"))
                    {
                        Mode = false;
                    }
                    else if (arg.StartsWith("/n:"))
                    {
                        // Remove(0, 3) strips the three-character switch, so "/n:MyHelp" gives
                        // "MyHelp"; a repeated /n: overwrites the earlier value.
                        ProjectName = arg.Remove(0, 3);
                    }
                    else if (arg.StartsWith("/i:"))
                    {
                        TargetArgs = arg.Remove(0, 3);

                        // Without a '/' the whole value becomes the only item.
                        if (TargetArgs.IndexOf("/") != -1)
                        {
                            ArrTargetArgs = TargetArgs.Split(Separators);

                        }
                        else
                        {
                            ArrTargetArgs = new string[1];
                            ArrTargetArgs[0] = TargetArgs;
                        }
                    }
                    else if (arg.StartsWith("/f:"))
                    {
                        // Parsed in the same way as /i:, giving one item per '/'-separated part.
                        FilterArgs = arg.Remove(0, 3);

                        if (FilterArgs.IndexOf("/") != -1)
                        {
                            ArrFilterArgs = FilterArgs.Split(Separators);
                        }
                        else
                        {
                            ArrFilterArgs = new string[1];
                            ArrFilterArgs[0] = FilterArgs;
                        }
                    }
                    else if (arg.StartsWith("/p:"))
                    {

                        // Repeated /p: switches build on each other, because each one starts from
                        // the current AppPath.
                        TmpPath = arg.Remove(0, 3);

                        // A value starting with "\" or "..\" is appended to the folder of the
                        // executable, for example "\Help" gives "<exe dir>\Help" and "..\Help" gives
                        // "<exe dir>\..\Help". Any other value
                        // replaces that folder entirely.
                        if (TmpPath.StartsWith("\\"))
                        {
                            AppPath += TmpPath;
                        }
                        else if (TmpPath.StartsWith("..\\"))
                        {
                            AppPath += "\\" + TmpPath;
                        }
                        else
                        {
                            AppPath = TmpPath;
                        }
                    }
                }

                // Nothing happens in either mode without /n:. The four branches differ only in
                // whether plugin and filter calls are made, and every call commits separately, so
                // a failure in a later call does not undo earlier ones.
                if (Mode)
                {
                    if ((ProjectName != null) & (TargetArgs != null) & (FilterArgs != null))
                    {
                        RegisterNamespace(ProjectName, AppPath);
                        // ArrTargetArgs is assigned whenever TargetArgs is, so this check passes
                        // whenever this branch is entered.
                        if (ArrTargetArgs != null)
                        {
                            foreach (string TargetArg in ArrTargetArgs)
                            {
                                RegisterPlugin(TargetArg, ProjectName, AppPath, RegNam);
                            }
                        }
                        if (ArrFilterArgs != null)
                        {
                            foreach (string FilterArg in ArrFilterArgs)
                            {
                                RegisterFilter(FilterArg, ProjectName);
                            }
                        }
                    }
                    else if ((ProjectName != null) & (TargetArgs != null) & (FilterArgs == null))
                    {
                        RegisterNamespace(ProjectName, AppPath);
                        if (ArrTargetArgs != null)
                        {
                            foreach (string TargetArg in ArrTargetArgs)
                            {                             
                                RegisterPlugin(TargetArg, ProjectName, AppPath, RegNam);
                            }
                        }
                    }
                    else if ((ProjectName != null) & (TargetArgs == null) & (FilterArgs != null))
                    {
                        RegisterNamespace(ProjectName, AppPath);

                        if (ArrFilterArgs != null)
                        {
                            foreach (string FilterArg in ArrFilterArgs)
                            {
                                RegisterFilter(FilterArg, ProjectName);
                            }
                        }
                    }
                    else if ((ProjectName != null) & (TargetArgs == null) & (FilterArgs == null))
                    {
                        RegisterNamespace(ProjectName, AppPath);
                    }
                }
                else
                {
                    // Removal runs in reverse order (filters, plugins, then namespace) and only
                    // when the project namespace was in the start-up snapshot.
                    if ((ProjectName != null) & (TargetArgs != null) & (FilterArgs != null))
                    {
                        if (RegNam.IsRegistered(ProjectName))
                        {
                            if (ArrFilterArgs != null)
                            {
                                foreach (string FilterArg in ArrFilterArgs)
                                {
                                    RemoveFilter(FilterArg, ProjectName);
                                }
                            }
                            if (ArrTargetArgs != null)
                            {
                                foreach (string TargetArg in ArrTargetArgs)
                                {                                    
                                    RemovePlugin(TargetArg, ProjectName, AppPath, RegNam);
                                }
                            }
                            RemoveNamespace(ProjectName, AppPath);
                        }
                    }
                    else if ((ProjectName != null) & (TargetArgs != null) & (FilterArgs == null))
                    {
                        if (RegNam.IsRegistered(ProjectName))
                        {
                            if (ArrTargetArgs != null)
                            {
                                foreach (string TargetArg in ArrTargetArgs)
                                {                       
                                    RemovePlugin(TargetArg, ProjectName, AppPath, RegNam);
                                }
                            }
                            RemoveNamespace(ProjectName, AppPath);
                        }
                    }
                    else if ((ProjectName != null) & (TargetArgs == null) & (FilterArgs != null))
                    {
                        if (RegNam.IsRegistered(ProjectName))
                        {
                            if (ArrFilterArgs != null)
                            {
                                foreach (string FilterArg in ArrFilterArgs)
                                {
                                    RemoveFilter(FilterArg, ProjectName);
                                }
                            }
                            RemoveNamespace(ProjectName, AppPath);
                        }
                    }
                    else if ((ProjectName != null) & (TargetArgs == null) & (FilterArgs == null))
                    {
                        if (RegNam.IsRegistered(ProjectName))
                        {
                            RemoveNamespace(ProjectName, AppPath);
                        }
                    }
                }
            }
        }
             
        /// <summary>
        /// Example: ProjectName "Foo" and AppPath "C:\Doc" give storage file "C:\Doc\Foo.HxS" and
        /// collection "C:\Doc\Foo_COL.HxC".
        /// </summary>
        static private void RegisterNamespace(string ProjectName, string AppPath)
        {

            string HelpStorageFilePath = AppPath + "\\" + ProjectName + ".HxS";

            string CollPath = AppPath + "\\" + ProjectName + "_COL.HxC";

            // The help file set is always registered under language ID 1033.
            int LCID = 1033;
            string FileSetName = ProjectName;
            string OwnerNamespace = ProjectName;           

            FileInfo fSys = new FileInfo(HelpStorageFilePath);

            // Without the .HxS file the method returns silently and registers nothing; the plugin
            // and filter calls that follow in Main still run.
            if (fSys.Exists)
            {
                //Create Registry object and register files
                HxRegisterSession HxRRegS = new HxRegisterSessionClass();
                HxRRegS.CreateTransaction("");

                try
                {
                    // The registration object is obtained from the session whose transaction was
                    // just created.
                    IHxRegister HxReg = (IHxRegister)HxRRegS.GetRegistrationObject(HxRegisterSession_InterfaceType.HxRegisterSession_IHxRegister);

                    // An existing namespace of the same name is left unchanged and the empty
                    // transaction is still committed.
                    if (!HxReg.IsNamespace(OwnerNamespace))
                    {

                        // The namespace points at the .HxC collection file, and its description is
                        // the project name followed by " Component Help".
                        HxReg.RegisterNamespace(OwnerNamespace, CollPath, ProjectName + " Component Help");

                        // Owner and help-file-set name are both the project name.
                        HxReg.RegisterHelpFileSet(OwnerNamespace, FileSetName, LCID, HelpStorageFilePath, HelpStorageFilePath, "", "", 0, 0, 0, 0);

                    }
                }
                catch (Exception Ex)
                {
                    //if detect problem with registration then operation is reverted and documents is not registered
                    HxRRegS.RevertTransaction();
                    // Errors go to standard error and set exit code 1, and return skips the
                    // commit; Main keeps calling the remaining helpers regardless.
                    Console.Error.WriteLine("{0}", Ex.Message);
                    Environment.ExitCode = 1;
                    return;
                }

                HxRRegS.CommitTransaction();
                HxRRegS = null;
            }
        }

        static private void RemoveNamespace(string ProjectName, string AppPath)
        {
            // Removal is gated on the .HxC file, not the .HxS file, so a namespace whose
            // collection file is gone stays registered.
            string CollPath = AppPath + "\\" + ProjectName + "_COL.HxC";

            // The collection path is echoed to standard output whether or not the file exists.
            Console.WriteLine("{0}", CollPath);

            string OwnerNamespace = ProjectName;

            FileInfo fSys = new FileInfo(CollPath);

            if (fSys.Exists)
            {
                //Create Registry object and unregister files
                HxRegisterSession HxRRegS = new HxRegisterSessionClass();
                HxRRegS.CreateTransaction("");

                try
                {
                    IHxRegister HxReg = (IHxRegister)HxRRegS.GetRegistrationObject(HxRegisterSession_InterfaceType.HxRegisterSession_IHxRegister);

                    // Removing a namespace that does not exist is skipped rather than treated as
                    // an error.
                    if (HxReg.IsNamespace(OwnerNamespace))
                    {
                        HxReg.RemoveNamespace(OwnerNamespace);
                    }
                }
                catch (Exception Ex)
                {
                    // Operation is reverted if detect any error while unregistering.
                    HxRRegS.RevertTransaction();
                    Console.Error.WriteLine("{0}", Ex.Message);
                    Environment.ExitCode = 1;
                    return;
                }
                HxRRegS.CommitTransaction();
                HxRRegS = null;
            }
        }

        /// <summary>
        /// TargetArg holds one or more target namespaces separated by '|'. The project's .HxT
        /// file is plugged into each target that is already registered; unknown targets are
        /// skipped.
        /// </summary>
        static private void RegisterPlugin(string TargetArg, string ProjectName, string AppPath, Reg_Namespaces RegNam)
        {

            // Targets collects the '|'-separated names in order.
            ArrayList Targets = new ArrayList();
            int SeparatorIndex = TargetArg.IndexOf("|");
            // Splits on '|': "A|B|C" gives { "A", "B", "C" }. An empty string gives one empty
            // entry, and "A||B" keeps an empty entry in the middle.
            while (SeparatorIndex != -1)
            {
                Targets.Add(TargetArg.Substring(0, SeparatorIndex));
                TargetArg = TargetArg.Remove(0, SeparatorIndex + 1);
                SeparatorIndex = TargetArg.IndexOf("|");
            }

            Targets.Add(TargetArg);

            // Plugins use the _COL.HxT file, with the _COL.HxA file added only when it exists;
            // without the .HxT file no target is touched.
            string CollPath = AppPath + "\\" + ProjectName + "_COL.HxT";
            string CollPathAttr = AppPath + "\\" + ProjectName + "_COL.HxA";

            FileInfo fSys = new FileInfo(CollPath);
            // The .HxA check happens once, so every target in this call gets the same choice of
            // attribute file.
            FileInfo fSysAttr = new FileInfo(CollPathAttr);
            if (fSys.Exists)
            {
                HxRegisterSession HxRRegS = new HxRegisterSessionClass();
                HxRRegS.CreateTransaction("");

                try
                {
                    IHxPlugIn HxReg = (IHxPlugIn)HxRRegS.GetRegistrationObject(HxRegisterSession_InterfaceType.HxRegisterSession_IHxPlugIn);

                    foreach (string Target in Targets)
                    {
                        // Target names are matched against the start-up snapshot with
                        // ArrayList.Contains, which compares with Equals. Names that match no
                        // entry, including any empty entries from "A||B", are skipped without an
                        // error.
                        if (RegNam.IsRegistered(Target))
                        {

                            if (fSysAttr.Exists)
                            {
                                // The project namespace is plugged into the target under
                                // "_DEFAULT", with the .HxT and .HxA paths passed in that order.
                                HxReg.RegisterHelpPlugIn(Target, "_DEFAULT", ProjectName, CollPath,
                                        CollPathAttr, 0);
                            }
                            else
                            {
                                HxReg.RegisterHelpPlugIn(Target, "_DEFAULT", ProjectName, CollPath,
                                    null, 0);
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    // A failure on any target reverts the plugins already added in this call,
                    // because they all share one transaction.
                    HxRRegS.RevertTransaction();
                    Console.Error.WriteLine("{0}", Ex.Message);
                    Environment.ExitCode = 1;
                    return;
                }
                HxRRegS.CommitTransaction();
                HxRRegS = null;
            }
        }

        static private void RemovePlugin(string TargetArg, string ProjectName, string AppPath, Reg_Namespaces RegNam)
        {

            // Splits on '|' exactly as RegisterPlugin does, so the same argument removes the same
            // set of targets.
            ArrayList Targets = new ArrayList();
            int SeparatorIndex = TargetArg.IndexOf("|");
            while (SeparatorIndex != -1)
            {
                Targets.Add(TargetArg.Substring(0, SeparatorIndex));
                TargetArg = TargetArg.Remove(0, SeparatorIndex + 1);
                SeparatorIndex = TargetArg.IndexOf("|");
            }

            Targets.Add(TargetArg);

            // These paths must match the ones used at registration, so the files must still be in
            // the same folder when removing.
            string CollPath = AppPath + "\\" + ProjectName + "_COL.HxT";
            string CollPathAttr = AppPath + "\\" + ProjectName + "_COL.HxA";

            FileInfo fSys = new FileInfo(CollPath);
            FileInfo fSysAttr = new FileInfo(CollPathAttr);

            if (fSys.Exists)
            {
                HxRegisterSession HxRRegS = new HxRegisterSessionClass();
                HxRRegS.CreateTransaction("");

                try
                {
                    IHxPlugIn HxReg = (IHxPlugIn)HxRRegS.GetRegistrationObject(HxRegisterSession_InterfaceType.HxRegisterSession_IHxPlugIn);

                    foreach (string Target in Targets)
                    {
                        // Only targets in the start-up snapshot are touched, matched exactly as in
                        // RegisterPlugin.
                        if (RegNam.IsRegistered(Target))
                        {
                            if (fSysAttr.Exists)
                            {
                                // Passes the same arguments as RegisterHelpPlugIn except the final
                                // 0.
                                HxReg.RemoveHelpPlugIn(Target, "_DEFAULT", ProjectName, CollPath,
                                    CollPathAttr);
                            }
                            else
                            {
                                HxReg.RemoveHelpPlugIn(Target, "_DEFAULT", ProjectName, CollPath,
                                    null);
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    // As with registration, one failed target reverts the removal of every target
                    // in this call.
                    HxRRegS.RevertTransaction();
                    Console.Error.WriteLine("{0}", Ex.Message);
                    Environment.ExitCode = 1;
                    return;
                }
                HxRRegS.CommitTransaction();
                HxRRegS = null;
            }
        }

        /// <summary>
        /// Each '|'-separated item becomes a filter of that name, registered under the project
        /// namespace. Its query has the form "X"="Show", where X is the name.
        /// </summary>
        static private void RegisterFilter(string FilterArg, string ProjectName)
        {
            // Unlike the namespace and plugin helpers, this method checks no file, so it runs even
            // when RegisterNamespace found no .HxS file and registered nothing.
            ArrayList FilterNames = new ArrayList();
            int SeparatorIndex = FilterArg.IndexOf("|");
            while (SeparatorIndex != -1)
            {
                FilterNames.Add(FilterArg.Substring(0, SeparatorIndex));
                FilterArg = FilterArg.Remove(0, SeparatorIndex + 1);
                SeparatorIndex = FilterArg.IndexOf("|");
            }

            FilterNames.Add(FilterArg);

            string Attribute = "";
            string Value = "";
            string FilterQuery = "";

            //Create Registry object and register files
            HxRegisterSession HxRRegS = new HxRegisterSessionClass();
            HxRRegS.CreateTransaction("");

            try
            {
                // Example: "Alpha|Beta" registers filter Alpha with query "Alpha"="Show" and
                // filter Beta with query "Beta"="Show".
                foreach (string FilterName in FilterNames)
                {
                    Attribute = FilterName;
                    Value = "Show";
                    // The quote characters are concatenated as chars onto the string, so the query
                    // literally contains the double quotes around both the name and Show.
                    FilterQuery = '"' + Attribute + '"' + "=" + '"' + Value + '"';

                    // A filter object is fetched and pointed at the project namespace on every
                    // pass, so each filter is registered under ProjectName in the shared
                    // transaction.
                    IHxFilters HxReg = (IHxFilters)HxRRegS.GetRegistrationObject(HxRegisterSession_InterfaceType.HxRegisterSession_IHxFilters);
                    HxReg.SetNamespace(ProjectName);

                    HxReg.RegisterFilter(FilterName, FilterQuery);
                }
            }
            catch (Exception Ex)
            {
                // An error on any filter reverts every filter from this call, including the ones
                // registered before it.
                HxRRegS.RevertTransaction();
                Console.Error.WriteLine("{0}", Ex.Message);
                Environment.ExitCode = 1;
                return;
            }
            HxRRegS.CommitTransaction();
            HxRRegS = null;
        }

        /// <summary>
        /// Removes filters by name; the names must match those given when the filters were
        /// registered.
        /// </summary>
        static private void RemoveFilter(string FilterArg, string ProjectName)
        {
            // Filters are removed by name alone; no query is rebuilt.
            ArrayList FilterNames = new ArrayList();
            int SeparatorIndex = FilterArg.IndexOf("|");
            while (SeparatorIndex != -1)
            {
                FilterNames.Add(FilterArg.Substring(0, SeparatorIndex));
                FilterArg = FilterArg.Remove(0, SeparatorIndex + 1);
                SeparatorIndex = FilterArg.IndexOf("|");
            }

            FilterNames.Add(FilterArg);

            //Create Registry object and unregister files
            HxRegisterSession HxRRegS = new HxRegisterSessionClass();
            HxRRegS.CreateTransaction("");

            try
            {
                foreach (string FilterName in FilterNames)
                {
                    // As with registration, the object is fetched and pointed at the project
                    // namespace for each name.
                    IHxFilters HxReg = (IHxFilters)HxRRegS.GetRegistrationObject(HxRegisterSession_InterfaceType.HxRegisterSession_IHxFilters);
                    HxReg.SetNamespace(ProjectName);
                    HxReg.RemoveFilter(FilterName);
                }
            }
            catch (Exception Ex)
            {
                // One failed removal reverts all removals from this call, and Main then goes on to
                // the plugin and namespace removals.
                HxRRegS.RevertTransaction();
                Console.Error.WriteLine("{0}", Ex.Message);
                Environment.ExitCode = 1;
                return;
            }
            HxRRegS.CommitTransaction();
            HxRRegS = null;
        }
    }
    /// <summary>
    /// Keeps the names of the namespaces registered when the object was built; IsRegistered answers
    /// from this list and does not query the registry again.
    /// </summary>
    public class Reg_Namespaces
    {
        /// <summary>
        /// Filled by GoThroughNameSpace with the value returned by GetProperty for each registered
        /// namespace.
        /// </summary>
        public ArrayList HxRegNameSpaceName = new ArrayList();
        public Reg_Namespaces()
        {
            GoThroughNameSpace();
        }

        public bool IsRegistered(string NameSpace)
        {
            // Compares with each element's Equals, so matching is exact; a name that differs only
            // in case does not match.
            return HxRegNameSpaceName.Contains(NameSpace);
        }

        public void GoThroughNameSpace()
        {
            HxRegistryWalker HxRWalk = new HxRegistryWalkerClass();
            // The registry walker returns the namespace list, and the enumeration below reads one
            // name from each entry in it.
            IHxRegNamespaceList HxRegNamespaceList = HxRWalk.get_RegisteredNamespaceList(null);

            // Clearing first means calling this method again replaces the list instead of
            // appending duplicate names.
            HxRegNameSpaceName.Clear();

            foreach (IHxRegNamespace HxRegNamespace in HxRegNamespaceList)
            {
                HxRegNameSpaceName.Add(HxRegNamespace.GetProperty(HxRegNamespacePropId.HxRegNamespaceName));
            }

            HxRWalk = null;
            HxRegNamespaceList = null;
        }
    }
}
