// Stand-in for Visual Studio, the program that loads the package. It does the IDE's part and no
// more: it loads P4VsPackage, offers it the IDE services that it asks for, raises what the IDE
// raises for one user action and prints what the package writes to its output panes. One run is
// one IDE session.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using BradaVia.P4Vs;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VsHost {
    public class Host {
        private const string SolutionExplorer = "{3AE79031-E1BC-11D0-8F78-00A0C9110057}";
        private static readonly Dictionary<string, uint> Commands = new Dictionary<string, uint> {
            { "diff", PkgCmdIDList.cmdidRunP4Diff }, { "history", PkgCmdIDList.cmdidRunP4History },
            { "p4win", PkgCmdIDList.cmdidRunP4Win }, { "add", PkgCmdIDList.cmdidRunP4Add },
            { "edit", PkgCmdIDList.cmdidRunP4Edit }, { "addtree", PkgCmdIDList.cmdidRunP4AddTree },
            { "edittree", PkgCmdIDList.cmdidRunP4EditTree }, { "revert", PkgCmdIDList.cmdidRunP4Revert },
            { "delete", PkgCmdIDList.cmdidRunP4Delete },
        };
        private static readonly string[] Verbs = { "load", "save", "saveas", "add-item", "add-project", "rename", "remove" };

        /// <summary>Every line printed: what the panes received, each line behind its pane's name.</summary>
        public readonly StringBuilder Output = new StringBuilder ();
        public P4VsPackage Package { get; private set; }
        private readonly Dictionary<uint, string> documents = new Dictionary<uint, string> ();
        private IVsRunningDocTableEvents3 docEvents;
        private IVsTrackProjectDocumentsEvents2 projectDocEvents;
        private Delegate projectAdded;
        private Delegate itemAdded;
        private object[] selection = new object[ 0 ];

        public static int Main ( string[] args ) {
            var verb = args.Length > 0 ? args[ 0 ] : "";
            var paths = args.Skip ( 1 ).Select ( Path.GetFullPath ).ToArray ();
            if (!( Verbs.Contains ( verb ) || Commands.ContainsKey ( verb ) ) || ( verb != "load" && paths.Length == 0 )
                || ( verb == "saveas" && paths.Length != 2 ) || ( verb == "rename" && paths.Length % 2 != 0 )) {
                Console.Error.WriteLine ( "usage: VsHost load | save FILE... | saveas OLD NEW | add-item FILE... | add-project PROJ"
                                          + " | rename OLD NEW [OLD NEW]... | remove FILE... | {0} ITEM...", string.Join ( "|", Commands.Keys ) );
                return 2;
            }
            var host = new Host ();
            host.Load ();
            host.Run ( verb, paths );
            return 0;
        }

        /// <summary>Loads the package as Visual Studio does, but for MPF's SetSite, which needs WPF.</summary>
        public void Load () {
            // Stands in for the Windows system drive, where CheckInstallation runs p4 info.
            Directory.CreateDirectory ( "C:\\" );
            Package = new P4VsPackage ();
            var services = ( IServiceContainer ) Package;
            services.AddService ( typeof ( SVsOutputWindow ), OutputWindow () );
            services.AddService ( typeof ( SVsRunningDocumentTable ), Stub.Of<IVsRunningDocumentTable> ( new Members {
                { "AdviseRunningDocTableEvents", a => { docEvents = ( IVsRunningDocTableEvents3 ) a[ 0 ]; a[ 1 ] = 1u; return 0; } },
                { "GetDocumentInfo", a => {
                    // Only the document name is filled in; flags, lock counts and item id come
                    // back 0, and the hierarchy and document data stay empty, where Visual Studio
                    // gives the document's real ones.
                    a[ 1 ] = a[ 2 ] = a[ 3 ] = a[ 6 ] = 0u;
                    a[ 4 ] = documents[ ( uint ) a[ 0 ] ];
                    a[ 7 ] = IntPtr.Zero;
                    return 0;
                } },
            } ) );
            services.AddService ( typeof ( SVsTrackProjectDocuments ), Stub.Of<IVsTrackProjectDocuments2> ( new Members {
                { "AdviseTrackProjectDocumentsEvents", a => { projectDocEvents = ( IVsTrackProjectDocumentsEvents2 ) a[ 0 ]; a[ 1 ] = 1u; return 0; } },
            } ) );
            services.AddService ( typeof ( DTE ), Dte () );
            services.AddService ( typeof ( SVsUIShell ), Stub.Of<IVsUIShell> ( new Members {
                { "ShowMessageBox", a => {
                    // The requested buttons and icon are ignored: the stub always shows OK and
                    // Cancel and answers 1 for OK, 2 otherwise, while Visual Studio shows the
                    // buttons asked for.
                    a[ 10 ] = MessageBox.Show ( ( string ) a[ 3 ], ( string ) a[ 2 ], MessageBoxButtons.OKCancel ) == DialogResult.OK ? 1 : 2;
                    return 0;
                } },
            } ) );
            typeof ( Package ).GetMethod ( "Initialize", BindingFlags.Instance | BindingFlags.NonPublic ).Invoke ( Package, null );
            // What the About box shows of the package.
            var resources = new ResourceManager ( "VSPackage", typeof ( P4VsPackage ).Assembly );
            var icon = ( Icon ) resources.GetObject ( "400" );
            Print ( string.Format ( "About {0}: {1} (icon {2}x{3})", resources.GetString ( "110" ), resources.GetString ( "112" ), icon.Width, icon.Height ) );
        }

        /// <summary>Does what Visual Studio does for the user action named by the verb.</summary>
        public void Run ( string verb, params string[] paths ) {
            switch (verb) {
                case "load":
                    break;
                case "save":
                    foreach (var path in paths) {
                        Save ( path, path );
                    }
                    break;
                case "saveas":
                    Save ( paths[ 0 ], paths[ 1 ] );
                    break;
                case "add-item":
                    foreach (var path in paths) {
                        itemAdded.DynamicInvoke ( Item ( path ) );
                    }
                    break;
                case "add-project":
                    projectAdded.DynamicInvoke ( Project ( paths[ 0 ] ) );
                    break;
                case "rename":
                    var oldNames = paths.Where ( ( p, i ) => i % 2 == 0 ).ToArray ();
                    var newNames = paths.Where ( ( p, i ) => i % 2 == 1 ).ToArray ();
                    for (int i = 0; i < oldNames.Length; i++) {
                        File.Move ( oldNames[ i ], newNames[ i ] );
                    }
                    // One project entry is passed, and it is null, where Visual Studio passes each
                    // project that owns the renamed files.
                    projectDocEvents.OnAfterRenameFiles ( 1, oldNames.Length, new IVsProject[ 1 ], new int[ 1 ], oldNames, newNames,
                                                          new VSRENAMEFILEFLAGS[ oldNames.Length ] );
                    break;
                case "remove":
                    projectDocEvents.OnAfterRemoveFiles ( 1, paths.Length, new IVsProject[ 1 ], new int[ 1 ], paths, new VSREMOVEFILEFLAGS[ paths.Length ] );
                    break;
                default:
                    selection = paths.Select ( p => ( object ) Stub.Of<UIHierarchyItem> ( new Members { { "get_Object", a => Node ( p ) } } ) ).ToArray ();
                    Guid commandSet = GuidList.guidP4VsCmdSet;
                    ( ( IOleCommandTarget ) Package ).Exec ( ref commandSet, Commands[ verb ], 0, IntPtr.Zero, IntPtr.Zero );
                    break;
            }
        }

        private void Print ( string line ) {
            Console.WriteLine ( line );
            Output.AppendLine ( line );
        }

        private void Save ( string name, string newName ) {
            // Every save takes a new cookie, one past the count: the first save is 1, the next 2.
            // Visual Studio keeps one cookie for as long as a document stays open.
            var cookie = ( uint ) documents.Count + 1;
            documents[ cookie ] = name;
            var text = File.Exists ( name ) ? File.ReadAllText ( name ) : "";
            docEvents.OnBeforeSave ( cookie );
            File.WriteAllText ( newName, text );
            documents[ cookie ] = newName;
            docEvents.OnAfterSave ( cookie );
        }

        private IVsOutputWindow OutputWindow () {
            var panes = new Dictionary<Guid, IVsOutputWindowPane> ();
            return Stub.Of<IVsOutputWindow> ( new Members {
                { "CreatePane", a => { panes[ ( Guid ) a[ 0 ] ] = Pane ( ( string ) a[ 1 ] ); return 0; } },
                { "GetPane", a => { a[ 1 ] = panes[ ( Guid ) a[ 0 ] ]; return 0; } },
            } );
        }

        private IVsOutputWindowPane Pane ( string name ) {
            return Stub.Of<IVsOutputWindowPane> ( new Members {
                { "OutputString", a => {
                    foreach (var line in ( ( string ) a[ 0 ] ).Split ( '\n' ).Where ( l => l.Length > 0 )) {
                        Print ( name + ": " + line );
                    }
                    return 0;
                } },
                { "Activate", a => { Print ( name + " came to the front" ); return 0; } },
            } );
        }

        private DTE2 Dte () {
            var hierarchy = Stub.Of<UIHierarchy> ( new Members { { "get_SelectedItems", a => selection } } );
            var explorer = Stub.Of<EnvDTE.Window> ( new Members { { "get_Object", a => hierarchy } } );
            var events = Stub.Of<Events2> ( new Members {
                { "get_SolutionEvents", a => Stub.Of<SolutionEvents> ( new Members {
                    { "add_ProjectAdded", b => { projectAdded = Delegate.Combine ( projectAdded, ( Delegate ) b[ 0 ] ); return null; } },
                } ) },
                { "get_ProjectItemsEvents", a => Stub.Of<ProjectItemsEvents> ( new Members {
                    { "add_ItemAdded", b => { itemAdded = Delegate.Combine ( itemAdded, ( Delegate ) b[ 0 ] ); return null; } },
                } ) },
            } );
            return Stub.Of<DTE2> ( new Members {
                { "get_Events", a => events },
                { "get_Windows", a => Stub.Of<EnvDTE.Windows> ( new Members {
                    { "Item", b => SolutionExplorer.Equals ( b[ 0 ] ) ? explorer : null },
                } ) },
            } );
        }

        // The solution model, from paths: a *.sln file is the solution, its projects the *proj files
        // below its folder; a *proj file is a project whose items are the files and folders beside
        // it; a folder holding a *proj file is an item whose SubProject is that project.
        private object Node ( string path ) {
            if (path.EndsWith ( ".sln" )) {
                var projects = Directory.GetFiles ( Path.GetDirectoryName ( path ), "*proj", SearchOption.AllDirectories ).Select ( Project ).ToList ();
                return Stub.Of<Solution2> ( new Members { { "get_FileName", a => path }, { "get_Projects", a => Collection<Projects> ( projects ) } } );
            }
            return path.EndsWith ( "proj" ) ? ( object ) Project ( path ) : Item ( path );
        }

        private Project Project ( string path ) {
            return Stub.Of<Project> ( new Members {
                { "get_FileName", a => path },
                { "get_ProjectItems", a => Items ( Path.GetDirectoryName ( path ), path ) },
            } );
        }

        private ProjectItem Item ( string path ) {
            var project = Directory.Exists ( path ) ? Directory.GetFiles ( path, "*proj" ).Select ( Project ).FirstOrDefault () : null;
            return Stub.Of<ProjectItem> ( new Members {
                { "get_FileCount", a => ( short ) 1 },
                { "get_FileNames", a => path },
                { "get_SubProject", a => project },
                { "get_ProjectItems", a => Items ( path, null ) },
            } );
        }

        private ProjectItems Items ( string folder, string except ) {
            var paths = Directory.Exists ( folder ) ? Directory.GetFileSystemEntries ( folder ).Where ( p => p != except ).OrderBy ( p => p ) : Enumerable.Empty<string> ();
            return Collection<ProjectItems> ( paths.Select ( Item ).ToList () );
        }

        private static T Collection<T> ( IEnumerable items ) {
            return Stub.Of<T> ( new Members { { "GetEnumerator", a => items.GetEnumerator () } } );
        }
    }
}
