using System;
using System.ComponentModel.Design;
using System.IO;
using Microsoft.VisualStudio.Shell;
using VsHost;
using Xunit;

namespace BradaVia.P4Vs.Tests {
    /// <summary>One test for each job of the package, as a user would run it through the host.</summary>
    public class JobTests : HostTest {
        [Fact]
        public void LoadChecksPerforceAndRegistersTheNineCommands () {
            // These lines come from the load in the base constructor, which runs p4 info; with the
            // stub depot in place, nothing may reach the error pane.
            Assert.Contains ( "P4Vs: Executing: p4.exe info", Output );
            Assert.Contains ( "P4Vs: Server version: p4 stand-in", Output );
            Assert.DoesNotContain ( "P4Vs Errors", Output );
            var commands = ( IMenuCommandService ) ( ( IServiceProvider ) Host.Package ).GetService ( typeof ( IMenuCommandService ) );
            // The loop checks every id in the range from diff's to delete's, so it relies on the
            // command ids lying in that numeric range.
            for (uint id = PkgCmdIDList.cmdidRunP4Diff; id <= PkgCmdIDList.cmdidRunP4Delete; id++) {
                Assert.IsType<OleMenuCommand> ( commands.FindCommand ( new CommandID ( GuidList.guidP4VsCmdSet, ( int ) id ) ) );
            }
        }

        [Fact]
        public void SaveOfAnExistingFileOpensItForEdit () {
            var file = Submitted ( "a.cs" )[ 0 ];
            Host.Run ( "save", file );
            Assert.Equal ( "edit", Status ( file ) );
            // Submitted files are left read-only, as the rename test shows by clearing the
            // attribute before writing, so this checks that opening for edit made the file
            // writable.
            Assert.False ( new FileInfo ( file ).IsReadOnly );
        }

        [Fact]
        public void SaveOfANewFileOrSaveAsAddsTheSavedName () {
            var created = Path.Combine ( Dir, "new.cs" );
            var old = Submitted ( "old.cs" )[ 0 ];
            var saved = Path.Combine ( Dir, "saved.cs" );
            // The file does not exist yet; Save writes it with empty text, so the package sees a
            // new file and adds it.
            Host.Run ( "save", created );
            // Save-as keeps the submitted old name untouched, and only the new name is opened for
            // add.
            Host.Run ( "saveas", old, saved );
            Assert.Equal ( "add", Status ( created ) );
            Assert.Equal ( "add", Status ( saved ) );
        }

        [Fact]
        public void ItemAddedToAProjectIsAdded () {
            var file = Write ( "a.cs" );
            Host.Run ( "add-item", file );
            Assert.Equal ( "add", Status ( file ) );
        }

        [Fact]
        public void ProjectAddedToTheSolutionIsAddedWithAllItsItems () {
            var project = Write ( "p/p.csproj" );
            var file = Write ( "p/a.cs" );
            var nested = Write ( "p/sub/b.cs" );
            // The project's items are the entries beside p.csproj, and the sub folder's items are
            // reached through its own ProjectItems, so b.cs one level down is added as well.
            Host.Run ( "add-project", project );
            Assert.Equal ( "add", Status ( project ) );
            Assert.Equal ( "add", Status ( file ) );
            Assert.Equal ( "add", Status ( nested ) );
        }

        [Fact]
        public void RenamedFileFollowsInPerforceKeepingTheLocalContent () {
            var old = Submitted ( "old.cs" )[ 0 ];
            // The write below would fail on the read-only submitted file.
            File.SetAttributes ( old, FileAttributes.Normal );
            File.WriteAllText ( old, "changed" );
            var renamed = Path.Combine ( Dir, "new.cs" );
            // The host moves the file on disk before raising the rename event, so the package must
            // keep the changed local content rather than sync the depot copy.
            Host.Run ( "rename", old, renamed );
            Assert.Equal ( "delete", Status ( old ) );
            Assert.Equal ( "branch", Status ( renamed ) );
            Assert.Equal ( "changed", File.ReadAllText ( renamed ) );
        }

        [Fact]
        public void RemovedFilesAreDeletedWhenTheUserSaysYes () {
            var files = Submitted ( "a.cs", "b.cs" );
            // Answering No leaves both files as they are in the depot.
            using (new Answer ( "No" )) {
                Host.Run ( "remove", files );
            }
            Assert.Equal ( "depot", Status ( files[ 0 ] ) );
            using (var answer = new Answer ( "Yes" )) {
                Host.Run ( "remove", files );
                // One box covers both files.
                Assert.Equal ( 1, answer.Shown );
            }
            Assert.Equal ( "delete", Status ( files[ 0 ] ) );
            Assert.Equal ( "delete", Status ( files[ 1 ] ) );
        }

        [Fact]
        public void DiffHistoryAndP4WinOpenP4WinOnTheSelection () {
            var file = Submitted ( "a.cs" )[ 0 ];
            Host.Run ( "diff", file );
            Host.Run ( "history", file );
            Host.Run ( "p4win", file );
            // The requests come back sorted, so the expected order is D, H, s, whatever order
            // p4win received them in.
            Assert.Equal ( new[] { "-D " + file, "-H " + file, "-s " + file }, P4WinRequests ( 3 ) );
        }

        [Fact]
        public void AddOnAFolderAddsItsItems () {
            var file = Write ( "f/a.cs" );
            // A folder path becomes an item whose ProjectItems are its entries, here just a.cs.
            Host.Run ( "add", Path.GetDirectoryName ( file ) );
            Assert.Equal ( "add", Status ( file ) );
        }

        [Fact]
        public void EditOpensTheSelectionForEdit () {
            var file = Submitted ( "a.cs" )[ 0 ];
            Host.Run ( "edit", file );
            Assert.Equal ( "edit", Status ( file ) );
        }

        [Fact]
        public void AddTreeOnTheSolutionAddsEverythingBelowIt () {
            var solution = Write ( "s.sln" );
            var project = Write ( "p/p.csproj" );
            var nested = Write ( "p/sub/b.cs" );
            // The solution's projects are the *proj files found anywhere below its folder, and
            // each project's items hold the nested folder.
            Host.Run ( "addtree", solution );
            Assert.Equal ( "add", Status ( solution ) );
            Assert.Equal ( "add", Status ( project ) );
            Assert.Equal ( "add", Status ( nested ) );
        }

        [Fact]
        public void EditTreeOnAProjectOpensItAndItsItems () {
            var files = Submitted ( "p/p.csproj", "p/sub/b.cs" );
            // The project's items skip the project file itself but include the sub folder and its
            // b.cs.
            Host.Run ( "edittree", files[ 0 ] );
            Assert.Equal ( "edit", Status ( files[ 0 ] ) );
            Assert.Equal ( "edit", Status ( files[ 1 ] ) );
        }

        [Fact]
        public void RevertGivesBackTheDepotCopy () {
            var file = Submitted ( "a.cs" )[ 0 ];
            P4 ( "edit \"" + file + "\"" );
            File.WriteAllText ( file, "changed" );
            using (new Answer ( "OK" )) {
                Host.Run ( "revert", file );
            }
            Assert.Equal ( "depot", Status ( file ) );
            // "text" is the content Write gives by default, so this is the submitted copy coming
            // back over the local change.
            Assert.Equal ( "text", File.ReadAllText ( file ) );
        }

        [Fact]
        public void DeleteOpensForDelete () {
            var file = Submitted ( "a.cs" )[ 0 ];
            using (new Answer ( "OK" )) {
                Host.Run ( "delete", file );
            }
            Assert.Equal ( "delete", Status ( file ) );
            Assert.False ( File.Exists ( file ) );
        }

        [Fact]
        public void AboutBoxShowsTheProductNameDescriptionAndIcon () {
            // Load prints this line from the package's resources while the test is constructed.
            Assert.Contains ( "About P4Vs: Ties Visual Studio to Perforce", Output );
            Assert.Contains ( "(icon 16x16)", Output );
        }
    }
}
