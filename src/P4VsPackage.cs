/*
 * A Visual Studio package that keeps Perforce in step with solution activity. Initialize creates
 * two output panes with their loggers and builds the Perforce command wrapper. It then subscribes
 * to saves in the running document table, to removes and renames of project documents, and to DTE
 * project and item additions. Last, it registers its attributed menu callbacks through
 * OleCommandHandlerGenerator. Save handling is split across OnBeforeSave and OnAfterSave, which
 * share fileSavedAs and fileCookie. Menu callbacks turn the Solution Explorer selection into
 * paths, confirm larger batches, and hand each path to a PerforceCmds method.
 */
#region
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BradaVia.P4Vs;
using BradaVia.P4Vs.Common;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
#endregion
namespace BradaVia.P4Vs {
    /// <summary>
    ///     This is the class that implements the package exposed by this assembly.
    /// </summary>
    /// <remarks>
    ///     The minimum requirement for a class to be considered a valid package for Visual Studio
    ///     is to implement the IVsPackage interface and register itself with the shell. This package uses the helper classes
    ///     defined inside the Managed Package Framework (MPF) to do it: it derives from the Package class that provides the
    ///     implementation of the IVsPackage interface and uses the registration attributes defined in the framework to
    ///     register itself and its components with the shell.
    /// </remarks>
    // This attribute tells the registration utility (regpkg.exe) that this class needs
    // to be registered as package.
    [PackageRegistration ( UseManagedResourcesOnly = true )]
    // A Visual Studio component can be registered under different regitry roots; for instance
    // when you debug your package you want to register it in the experimental hive. This
    // attribute specifies the registry root to use if no one is provided to regpkg.exe with
    // the /root switch.
    [DefaultRegistryRoot ( "Software\\Microsoft\\VisualStudio\\9.0" )]
    // In order be loaded inside Visual Studio in a machine that has not the VS SDK installed
    // package needs to have a valid load key (it can be requested at http://msdn.microsoft.com/vstudio/extend/).
    [ProvideLoadKey ( "Standard", "9.0", "P4Vs", "bradaVia", 104 )]
    // This attribute is needed to let the shell know that this package exposes some menus.
    [ProvideMenuResource ( 1000, 1 )]
    [Guid ( GuidList.guidP4VsPkgString )]
    [InstalledProductRegistration ( false, "#110", "#112", "1.0", IconResourceID = 400 )]
    [ProvideAutoLoad ( UIContextGuids80.SolutionExists )]
    [SuppressMessage ( "Microsoft.Naming", "CA1716" )]
    public sealed class P4VsPackage : Package, IVsRunningDocTableEvents3, IVsTrackProjectDocumentsEvents2 {
        /// <summary>
        /// Set in Initialize; the save handlers query it to turn a document cookie into the
        /// document's path.
        /// </summary>
        private IVsRunningDocumentTable docTable;
        /// <summary>
        /// Fixed pane identifiers; Initialize copies each into a local because CreatePane and
        /// GetPane take the GUID by reference.
        /// </summary>
        private readonly Guid outputPaneGuid = new Guid ( "{D79A528E-656F-432e-BAD8-C5A360A90699}" );
        private IVsOutputWindowPane outputPane;
        private readonly Guid errorPaneGuid = new Guid ( "{F661E4F6-2317-448a-A792-291F7EE4DFF5}" );
        /// <summary>
        /// Sends every message to both panes, and each pane's logger filters by its own threshold.
        /// </summary>
        private MultiLogger logger;
        /// <summary>
        /// Built with the shared logger and passed into PerforceCmds, which runs its commands
        /// through it.
        /// </summary>
        private CommandExec exec;
        /// <summary>
        /// Used by every event handler and menu callback; it must be set before any of them can
        /// fire.
        /// </summary>
        private External.PerforceCmds perforceCmds;
        /// <summary>
        /// Advise cookie returned when subscribing to document-table events; trackDocsCookie is the
        /// same for project-document events.
        /// </summary>
        private uint docTableCookie;
        private IVsTrackProjectDocuments2 trackDocs;
        private uint trackDocsCookie;
        private DTE2 dte;
        private Events2 events;
        private SolutionEvents solutionEvents;
        private ProjectItemsEvents projectEvents;
        /// <summary>
        /// Shared between OnBeforeSave and OnAfterSave. It holds the path the file had before the
        /// save if it already existed on disk, and null otherwise.
        /// </summary>
        private string fileSavedAs = null;
        /// <summary>
        /// Cookie of the document that OnBeforeSave last saw; zero when no save is pending, and
        /// OnAfterSave resets it.
        /// </summary>
        private uint fileCookie = 0;
        /// <summary>
        ///     Default constructor of the package.
        ///     Inside this method you can place any initialization code that does not require
        ///     any Visual Studio service because at this point the package object is created but
        ///     not sited yet inside Visual Studio environment. The place to do all the other
        ///     initialization is the Initialize method.
        /// </summary>
        public P4VsPackage () {
            Trace.WriteLine ( string.Format ( CultureInfo.CurrentCulture, "Entering constructor for: {0}", ToString () ) );
        }
        /// <summary>
        /// Pane whose logger lets through only error-level messages and brings the pane forward on
        /// each one.
        /// </summary>
        private IVsOutputWindowPane errorPane;
        /// <summary>
        ///     Initialization of the package; this method is called right after the package is sited, so this is the place
        ///     where you can put all the initialization code that relies on services provided by Visual Studio.
        /// </summary>
        protected override void Initialize () {
            base.Initialize ();
            var outputWindow = ( IVsOutputWindow ) GetService ( typeof ( SVsOutputWindow ) );
            Guid paneGuid = outputPaneGuid;
            // The two 1 arguments make the pane visible and clear it when the solution closes.
            outputWindow.CreatePane ( ref paneGuid, "P4Vs", 1, 1 );
            outputWindow.GetPane ( ref paneGuid, out outputPane );
            paneGuid = errorPaneGuid;
            outputWindow.CreatePane ( ref paneGuid, "P4Vs Errors", 1, 1 );
            outputWindow.GetPane ( ref paneGuid, out errorPane );
            logger = new MultiLogger ();
            // The main pane takes every level up to Verbose and never takes focus, while the error
            // pane takes only Error and Off and activates. Example: a message at TraceLevel.Info
            // (3) passes 3 <= 4 for the main pane but fails 3 <= 1 for the error pane.
            logger.Add ( new OutputWindowLogger ( outputPane, ( int ) TraceLevel.Verbose, false ) );
            logger.Add ( new OutputWindowLogger ( errorPane, ( int ) TraceLevel.Error, true ) );
            // Order matters here: the logger must exist before the command runner and Perforce
            // wrapper that take it.
            exec = new CommandExec ( logger );
            perforceCmds = new External.PerforceCmds ( exec, logger );
            // Runs before any event subscription below, so it happens before any handler can call
            // into perforceCmds.
            perforceCmds.CheckInstallation ();
            docTable = ( IVsRunningDocumentTable ) GetService ( typeof ( SVsRunningDocumentTable ) );
            // From here on, the running document table calls OnBeforeSave and OnAfterSave on this
            // object.
            docTable.AdviseRunningDocTableEvents ( this, out docTableCookie );
            trackDocs = ( IVsTrackProjectDocuments2 ) GetService ( typeof ( SVsTrackProjectDocuments ) );
            // Subscribes this object to the remove and rename notifications handled further down.
            trackDocs.AdviseTrackProjectDocumentsEvents ( this, out trackDocsCookie );
            // The DTE event objects are kept in fields: once collected they raise no more events.
            dte = ( DTE2 ) GetService ( typeof ( DTE ) );
            events = ( Events2 ) dte.Events;
            solutionEvents = events.SolutionEvents;
            projectEvents = events.ProjectItemsEvents;
            // ProjectAdded adds the project file and its whole item tree, while ItemAdded adds
            // only the files of the single new item.
            solutionEvents.ProjectAdded += solutionEvents_ProjectAdded;
            projectEvents.ItemAdded += projectEvents_ItemAdded;
            // Done last, once perforceCmds and dte are set, because the generated commands call
            // callbacks that use both.
            OleCommandHandlerGenerator.GenerateCommands ( ( IMenuCommandService ) GetService ( typeof ( IMenuCommandService ) ), this );
        }
        private void projectEvents_ItemAdded ( ProjectItem ProjectItem ) {
            AddItem ( ProjectItem );
        }
        /// <summary>
        /// Adds the project file first, then every file of every item at any depth.
        /// </summary>
        private void solutionEvents_ProjectAdded ( Project project ) {
            perforceCmds.AddFile ( project.FileName );
            ProjectItems items = project.ProjectItems;
            AddItems ( items );
        }
        /// <summary>
        /// Depth-first: an item's own files are added before those of its children.
        /// </summary>
        private void AddItems ( ProjectItems items ) {
            foreach (ProjectItem item in items) {
                AddItem ( item );
                AddItems ( item.ProjectItems );
            }
        }
        /// <summary>
        /// One item can map to several files on disk; each index from 0 up to FileCount - 1 is
        /// passed to get_FileNames, so an item with FileCount 0 adds nothing.
        /// </summary>
        private void AddItem ( ProjectItem item ) {
            for (short i = 0; i < item.FileCount; i++) {
                string name = item.get_FileNames ( i );
                perforceCmds.AddFile ( name );
            }
        }
        #region IVsRunningDocTableEvents3 Members

        /// <summary>
        /// These document-table callbacks take no action; returning 0 (S_OK) lets the shell carry
        /// on.
        /// </summary>
        public int OnAfterFirstDocumentLock ( uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining ) { return 0; }
        public int OnBeforeLastDocumentUnlock ( uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining ) { return 0; }
        public int OnAfterAttributeChange ( uint docCookie, uint grfAttribs ) { return 0; }
        public int OnBeforeDocumentWindowShow ( uint docCookie, int fFirstShow, IVsWindowFrame pFrame ) { return 0; }
        public int OnAfterDocumentWindowHide ( uint docCookie, IVsWindowFrame pFrame ) { return 0; }
        public int OnAfterAttributeChangeEx ( uint docCookie, uint grfAttribs, IVsHierarchy pHierOld,
                                              uint itemidOld, string pszMkDocumentOld, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew ) { return 0; }

        /// <summary>
        /// Acts only when the cookie matches the one noted by OnBeforeSave. It calls CheckAfterSave
        /// when the file did not exist before the save (fileSavedAs null) or was written under a
        /// different path. Example: a.cs existed and is saved as b.cs, so the name differs and
        /// CheckAfterSave("b.cs") runs; a plain save of a.cs matches and skips it.
        /// </summary>
        public int OnAfterSave ( uint docCookie ) {
            uint flags;
            uint readLocks;
            uint writeLocks;
            string name;
            IVsHierarchy hierarchy;
            uint itemId;
            IntPtr docData;
            if (docCookie == fileCookie) {
                docTable.GetDocumentInfo ( docCookie, out flags, out readLocks, out writeLocks, out name, out hierarchy, out itemId, out docData );
                if ((fileSavedAs == null) || (fileSavedAs != name)) {
                    perforceCmds.CheckAfterSave ( name );
                }
            }
            // Reset even when the cookies differ, so no state from one save carries into the next.
            fileSavedAs = null;
            fileCookie = 0;
            return 0;
        }

        /// <summary>
        /// Looks up the document's path. If the file already exists, CheckBeforeSave runs and the
        /// path is kept for comparison after the save; a file not yet on disk leaves fileSavedAs
        /// null. The cookie is recorded in either case.
        /// </summary>
        public int OnBeforeSave ( uint docCookie ) {
            uint flags;
            uint readLocks;
            uint writeLocks;
            string name;
            IVsHierarchy hierarchy;
            uint itemId;
            IntPtr docData;
            docTable.GetDocumentInfo ( docCookie, out flags, out readLocks, out writeLocks, out name, out hierarchy, out itemId, out docData );
            // Existence is checked before the save writes anything, which is how a first save is
            // told apart from saving an existing file.
            var fi = new FileInfo ( name );
            if (fi.Exists) {
                perforceCmds.CheckBeforeSave ( name );
                fileSavedAs = name;
            } else {
                fileSavedAs = null;
            }
            fileCookie = docCookie;
            return 0;
        }

        #endregion

        #region IVsTrackProjectDocumentsEvents2 Members

        /// <summary>
        /// Add, query and directory callbacks return 0 without acting, so they never veto or alter
        /// the operation.
        /// </summary>
        public int OnQueryAddFiles ( IVsProject pProject, int cFiles, string[] rgpszMkDocuments,
                                     VSQUERYADDFILEFLAGS[] rgFlags, VSQUERYADDFILERESULTS[] pSummaryResult,
                                     VSQUERYADDFILERESULTS[] rgResults ) {
            return 0;
        }

        public int OnAfterAddFilesEx ( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices,
                                       string[] rgpszMkDocuments, VSADDFILEFLAGS[] rgFlags ) { return 0; }

        public int OnAfterAddDirectoriesEx ( int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices,
                                             string[] rgpszMkDocuments, VSADDDIRECTORYFLAGS[] rgFlags ) { return 0; }

        /// <summary>
        /// Runs after the files have left the project. It lists all cFiles paths in
        /// rgpszMkDocuments, which holds the paths for every project in one flat array.
        /// </summary>
        public int OnAfterRemoveFiles ( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices,
                                        string[] rgpszMkDocuments, VSREMOVEFILEFLAGS[] rgFlags ) {
            // TraceLevel.Off (0) is at or below every threshold, so every logger writes it.
            logger.WriteLine ( ( int ) TraceLevel.Off, "Got remove for {0} files.", cFiles );
            
            // One confirmation lists every removed path, so the user answers once for the whole
            // batch; with cFiles 0 the box shows only its heading.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Do you wish to delete the following files from perforce?");

            var items = new List<string>();
            for (int i = 0; i < cFiles; i++)
            {
                var file = rgpszMkDocuments[i];
                items.Add(file);
                sb.AppendFormat("    {0}\n",file);
            }
            // Any answer but Yes leaves Perforce untouched, though the files are already out of
            // the project either way.
            DialogResult result = MessageBox.Show(sb.ToString(),"Delete Files?",MessageBoxButtons.YesNo);
            if(result != DialogResult.Yes) return 0;
            foreach (var fn in items)
            {
                perforceCmds.DeleteFile(fn);
            }
            return 0;
        }

        public int OnAfterRemoveDirectories ( int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices,
                                              string[] rgpszMkDocuments, VSREMOVEDIRECTORYFLAGS[] rgFlags ) { return 0; }

        public int OnQueryRenameFiles ( IVsProject pProject, int cFiles, string[] rgszMkOldNames, string[] rgszMkNewNames,
                                        VSQUERYRENAMEFILEFLAGS[] rgFlags, VSQUERYRENAMEFILERESULTS[] pSummaryResult,
                                        VSQUERYRENAMEFILERESULTS[] rgResults ) {
            return 0;
        }

        /// <summary>
        /// Old and new names are paired by index, and each pair goes to RenameFile without asking
        /// the user.
        /// </summary>
        public int OnAfterRenameFiles ( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices,
                                        string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEFILEFLAGS[] rgFlags ) {
            logger.WriteLine ( ( int ) TraceLevel.Off, "Got rename for {0} files.", cFiles );
            for (int i = 0; i < cFiles; i++) {
                perforceCmds.RenameFile ( rgszMkOldNames[ i ], rgszMkNewNames[ i ] );
            }
            return 0;
        }

        public int OnQueryRenameDirectories ( IVsProject pProject, int cDirs, string[] rgszMkOldNames, string[] rgszMkNewNames,
                                              VSQUERYRENAMEDIRECTORYFLAGS[] rgFlags, VSQUERYRENAMEDIRECTORYRESULTS[] pSummaryResult,
                                              VSQUERYRENAMEDIRECTORYRESULTS[] rgResults ) { return 0; }

        public int OnAfterRenameDirectories ( int cProjects, int cDirs, IVsProject[] rgpProjects, int[] rgFirstIndices,
                                              string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEDIRECTORYFLAGS[] rgFlags ) { return 0; }

        public int OnQueryAddDirectories ( IVsProject pProject, int cDirectories, string[] rgpszMkDocuments,
                                           VSQUERYADDDIRECTORYFLAGS[] rgFlags, VSQUERYADDDIRECTORYRESULTS[] pSummaryResult,
                                           VSQUERYADDDIRECTORYRESULTS[] rgResults ) { return 0; }

        public int OnQueryRemoveFiles ( IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYREMOVEFILEFLAGS[] rgFlags,
                                        VSQUERYREMOVEFILERESULTS[] pSummaryResult, VSQUERYREMOVEFILERESULTS[] rgResults ) { return 0; }

        public int OnQueryRemoveDirectories ( IVsProject pProject, int cDirectories, string[] rgpszMkDocuments,
                                              VSQUERYREMOVEDIRECTORYFLAGS[] rgFlags, VSQUERYREMOVEDIRECTORYRESULTS[] pSummaryResult,
                                              VSQUERYREMOVEDIRECTORYRESULTS[] rgResults ) { return 0; }

        public int OnAfterSccStatusChanged ( int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices,
                                             string[] rgpszMkDocuments, uint[] rgdwSccStatus ) { return 0; }

        #endregion

        #region Callbacks

#pragma warning disable 169
        /// <summary>
        /// The command IDs (PkgCmdIDList) in this group must match the menu resource; the generator
        /// finds these handlers by this attribute, which is why they may look unused.
        /// </summary>
        [OleCommandHandler(GuidList.guidP4VsCmdSetString, PkgCmdIDList.cmdidRunP4Diff)]
        private void DiffItemCallback ( object sender, EventArgs e ) {
            // Nested items are not expanded. Because the threshold is 2, a single file runs at
            // once and two or more prompt once for the whole batch.
            var items = GetSolutionSelection ( false );
            if (CheckItemCount ( items, "diff {0} files", 2 )) {
                items.ForEach ( perforceCmds.DisplayDiff );
            }
        }

        [OleCommandHandler(GuidList.guidP4VsCmdSetString, PkgCmdIDList.cmdidRunP4History)]
        private void HistoryItemCallback ( object sender, EventArgs e ) {
            // Same pattern as the diff callback, with the same threshold of 2.
            var items = GetSolutionSelection ( false );
            if (CheckItemCount ( items, "get history for {0} files", 2 )) {
                items.ForEach ( perforceCmds.DisplayHistory );
            }
        }

        [OleCommandHandler(GuidList.guidP4VsCmdSetString, PkgCmdIDList.cmdidRunP4Win)]
        private void WinItemCallback ( object sender, EventArgs e ) {
            // Same pattern again, with a threshold of 2 before the prompt.
            var items = GetSolutionSelection ( false );
            if (CheckItemCount ( items, "open p4win for {0} files", 2 )) {
                items.ForEach ( perforceCmds.DisplayBrowser );
            }
        }

        [OleCommandHandler(GuidList.guidP4VsCmdSetString, PkgCmdIDList.cmdidRunP4Revert)]
        private void RevertItemCallback ( object sender, EventArgs e ) {
            // Revert and delete use a threshold of 1, so any non-empty selection prompts and an
            // empty one does nothing.
            var items = GetSolutionSelection ( false );
            if (CheckItemCount ( items, "revert {0} files", 1 )) {
                items.ForEach ( perforceCmds.Revert );
            }
        }

        [OleCommandHandler(GuidList.guidP4VsCmdSetString, PkgCmdIDList.cmdidRunP4Delete)]
        private void DeleteItemCallback ( object sender, EventArgs e ) {
            var items = GetSolutionSelection ( false );
            if (CheckItemCount ( items, "delete {0} files", 1 )) {
                items.ForEach ( perforceCmds.DeleteFile );
            }
        }

        [OleCommandHandler(GuidList.guidP4VsCmdSetString, PkgCmdIDList.cmdidRunP4Edit)]
        private void EditItemCallback ( object sender, EventArgs e ) {
            // Passing true also brings in every item nested under a selected item; there is no
            // confirmation step.
            var items = GetSolutionSelection ( true );
            items.ForEach ( perforceCmds.OpenForEdit );
        }

        [OleCommandHandler(GuidList.guidP4VsCmdSetString, PkgCmdIDList.cmdidRunP4EditTree)]
        private void EditTreeItemCallback ( object sender, EventArgs e ) {
            // The tree form also expands selected solutions and projects into all their files,
            // with duplicate paths dropped.
            var items = GetSolutionSelectionTree ();
            items.ForEach ( perforceCmds.OpenForEdit );
        }
        
        [OleCommandHandler(GuidList.guidP4VsCmdSetString, PkgCmdIDList.cmdidRunP4AddTree)]
        private void AddTreeItemCallback ( object sender, EventArgs e ) {
            var items = GetSolutionSelectionTree ();
            items.ForEach ( perforceCmds.AddFile );
        }
        
        [OleCommandHandler(GuidList.guidP4VsCmdSetString, PkgCmdIDList.cmdidRunP4Add)]
        private void AddItemCallback ( object sender, EventArgs e ) {
            // Like the edit callback, the add command includes nested items and skips
            // confirmation.
            var items = GetSolutionSelection ( true );
            items.ForEach ( perforceCmds.AddFile );
        }

        #endregion
        /// <summary>
        /// Returns true without asking when there are fewer than threshold items. Otherwise it
        /// shows an OK/Cancel warning with Cancel as the default and returns true only on OK.
        /// Example: three items with "diff {0} files" show "Request to diff 3 files. Press OK to
        /// proceed."
        /// </summary>
        private bool CheckItemCount ( List<string> items, string what, int threshold ) {
            if (items.Count >= threshold) {
                string message = string.Format ( what, items.Count );
                var uiShell = ( IVsUIShell ) GetService ( typeof ( SVsUIShell ) );
                Guid clsid = Guid.Empty;
                int result;
                uiShell.ShowMessageBox ( 0, ref clsid, "P4VsPkg", string.Format ( CultureInfo.CurrentCulture, "Request to {0}. Press OK to proceed.", message ), string.Empty, 0, OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL,
                                         OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_SECOND, OLEMSGICON.OLEMSGICON_WARNING, 0,
                                         out result );
                // Cancel or closing the box gives false.
                return ( result == ( int ) VSConstants.MessageBoxResult.IDOK );
            } else {
                return true;
            }
        }

        /// <summary>
        /// Maps each selected Solution Explorer node to paths. A project gives its project file and
        /// a sub-project node its sub-project file; any other project item gives its own files,
        /// plus nested ones when includeSubItems is set. The solution node gives the solution file,
        /// other node kinds add nothing, and duplicates are kept.
        /// </summary>
        private List<string> GetSolutionSelection ( bool includeSubItems ) {
            EnvDTE.Window w = dte.Windows.Item ( EnvDTE.Constants.vsWindowKindSolutionExplorer );
            Debug.Assert ( w != null, "We should always have a valid solution explorer!" );
            UIHierarchy hier = ( UIHierarchy ) w.Object;
            Debug.Assert ( w != null, "hier is null" );
            var items = ( hier.SelectedItems as IEnumerable );
            var result = new List<string> ();
            Debug.Assert ( items != null, "items is null" );
            // Each selected element is cast to UIHierarchyItem, and its Object shows which kind of
            // node was selected.
            foreach (var item in items) {
                UIHierarchyItem hierItem = ( UIHierarchyItem ) item;
                var prj = hierItem.Object as Project;
                if (prj != null) {
                    result.Add ( prj.FileName );
                } else {
                    var projectItem = hierItem.Object as ProjectItem;
                    if (projectItem != null) {
                        // A project item that wraps a nested project contributes only that
                        // project's file here, not its contents.
                        if (projectItem.SubProject != null) {
                            result.Add ( projectItem.SubProject.FileName );
                        } else {
                            AddFilesFromItem ( result, projectItem, includeSubItems );
                        }
                    } else {
                        var solution = hierItem.Object as Solution2;
                        if (solution != null) {
                            result.Add ( solution.FileName );
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Walks the same selection but always recursively. A solution adds its file and every
        /// project tree, a project adds its file and all its items, and a sub-project node adds its
        /// whole project.
        /// </summary>
        private List<string> GetSolutionSelectionTree () {
            EnvDTE.Window w = dte.Windows.Item ( EnvDTE.Constants.vsWindowKindSolutionExplorer );
            Debug.Assert ( w != null, "We should always have a valid solution explorer!" );
            UIHierarchy hier = ( UIHierarchy ) w.Object;
            Debug.Assert ( w != null, "hier is null" );
            var items = ( hier.SelectedItems as IEnumerable );
            var result = new List<string> ();
            Debug.Assert ( items != null, "items is null" );
            foreach (var item in items) {
                UIHierarchyItem hierItem = ( UIHierarchyItem ) item;
                var projectItem = hierItem.Object as ProjectItem;
                if (projectItem != null) {
                    if (projectItem.SubProject != null) {
                        AddProject(result, projectItem.SubProject);
                    } else {
                        AddFilesFromItem ( result, projectItem, true );
                    }
                } else {
                    var solution = hierItem.Object as Solution2;
                    if (solution != null)
                    {
                        result.Add(solution.FileName);
                        AddProjects(result, solution.Projects);
                    }
                    else
                    {
                        var prj = hierItem.Object as Project;
                        if (prj != null)
                        {
                            result.Add(prj.FileName);
                            AddProjectItems(result, prj.ProjectItems);
                        }
                    }
                }
            }
            // Drops repeated paths by keying on the path with the default ordinal, case-sensitive
            // comparison. The result follows the dictionary's enumeration order rather than the
            // selection order.
            var ht = new Dictionary<string, string> ();
            foreach (var x in result) {
                ht[ x ] = x;
            }
            result.Clear ();
            foreach (var v in ht.Values) {
                result.Add ( v );
            }
            return result;
        }
        private void AddProjects ( ICollection<string> items, Projects projects ) {
            foreach (Project project in projects) {
                AddProject(items, project);
            }
        }
        /// <summary>
        /// Adds the project file before walking all of its items recursively.
        /// </summary>
        private void AddProject(ICollection<string> items, Project project) {
            items.Add(project.FileName);
            AddProjectItems(items, project.ProjectItems);
        }
        /// <summary>
        /// For each file index, a nested project is added as a whole project rather than file by
        /// file. Otherwise the file path is added, followed by all descendants when includeSubItems
        /// is set. Descendants are walked once per file index, so an item with several files adds
        /// them more than once.
        /// </summary>
        private void AddFilesFromItem ( ICollection<string> items, ProjectItem pi, bool includeSubItems ) {
            for (short i = 0; i < pi.FileCount; i++) {
                if (pi.SubProject != null) {
                    AddProject(items, pi.SubProject);
                } else {
                    items.Add ( pi.get_FileNames ( i ) );
                    if (includeSubItems) {
                        ProjectItems cpiSubs = pi.ProjectItems;
                        AddProjectItems ( items, cpiSubs );
                    }
                }
            }
        }
        /// <summary>
        /// Always recursive: each item contributes its own files and all of its nested items.
        /// </summary>
        private void AddProjectItems ( ICollection<string> items, ProjectItems projectItems ) {
            foreach (ProjectItem item in projectItems) {
                AddFilesFromItem ( items, item, true );
            }
        }
    }
}
