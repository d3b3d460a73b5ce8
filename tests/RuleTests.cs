/*
 * Tests the rules and error paths under the jobs. Error and info text must be routed to the right
 * panes. CommandExec must read large stdout and stderr whole. P4Wrapper must turn fstat output and
 * exit codes into a FileStatus, checked here with a fake ICmdExec. Rename, delete and save must
 * each act on every file's current Perforce status, and after-save must act only on the cookie of
 * the latest before-save. Confirmation is asked only from certain item counts, and
 * OleCommandHandlerGenerator must join the exec and query handlers of one id into a single
 * command.
 */
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Threading.Tasks;
using BradaVia.P4Vs.Common;
using BradaVia.P4Vs.External;
using Microsoft.VisualStudio.Shell;
using Xunit;

namespace BradaVia.P4Vs.Tests {
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests : HostTest {
        [Fact]
        public void AnErrorReachesBothPanesAndInfoOnlyTheOutputPane () {
            // A fresh Host is needed because the base constructor has already loaded the package
            // while P4ROOT was set.
            Environment.SetEnvironmentVariable ( "P4ROOT", null );
            var host = new VsHost.Host ();
            host.Load ();
            var output = host.Output.ToString ();
            Assert.Contains ( "P4Vs: Error executing p4.exe", output );
            Assert.Contains ( "P4Vs Errors: Error executing p4.exe", output );
            Assert.Contains ( "P4Vs Errors came to the front", output );
            Assert.Contains ( "P4Vs: Executing: p4.exe info", output );
            // Plain "Executing" lines go only to the output pane, while errors go to both panes
            // and bring the error pane to the front.
            Assert.DoesNotContain ( "P4Vs Errors: Executing", output );

            var path = Environment.GetEnvironmentVariable ( "PATH" );
            // PATH is process-wide and was set once by the static constructor, so the stubs folder
            // is taken off only for this load and restored in finally; tests run one at a time.
            Environment.SetEnvironmentVariable ( "PATH", path.Replace ( Stubs + Path.PathSeparator, "" ) );
            try {
                host = new VsHost.Host ();
                host.Load ();
            } finally {
                Environment.SetEnvironmentVariable ( "PATH", path );
            }
            Assert.Contains ( "P4Vs Errors: Error executing p4.exe", host.Output.ToString () );
        }

        [Fact]
        public void ExecReadsLargeOutputAndErrorsWhole () {
            string result = null, errors = null;
            // The command writes 100000 characters to stdout and then a line to stderr, enough
            // that a reader which does not drain both streams could block; the 20-second wait
            // turns such a hang into a failure.
            var run = Task.Run ( () => new CommandExec ( new MultiLogger () ).Exec ( "bash", "-c \"head -c 100000 /dev/zero | tr '\\\\0' x; echo failed >&2\"",
                                                                                  Dir, out result, out errors ) );
            Assert.True ( run.Wait ( TimeSpan.FromSeconds ( 20 ) ), "the command never returned" );
            Assert.Equal ( 100000, result.Length );
            Assert.Equal ( "failed\n", errors );
        }

        /// <summary>
        /// Gives P4Wrapper a fixed exit code, output and error text from the overload with outputs;
        /// the other two overloads throw, so reaching them fails the test.
        /// </summary>
        private class Fstat : ICmdExec {
            private readonly int exit;
            private readonly string output, errors;
            public Fstat ( int exit, string output, string errors ) { this.exit = exit; this.output = output; this.errors = errors; }
            public int Exec ( string cmd, string args, string cwd, out string result, out string errors ) {
                result = output;
                errors = this.errors;
                return exit;
            }
            public int Exec ( string cmd, string args, string cwd ) { throw new NotSupportedException (); }
            public void Start ( string cmd, string args, string cwd ) { throw new NotSupportedException (); }
        }

        /// <summary>
        /// Traced cases: clientFile with no action line gives InDepot; an action line picks its
        /// opened status; empty output with "no such file(s)" gives NotInDepot; any other error
        /// text gives Error; and a non-zero exit gives Error even with clientFile present.
        /// </summary>
        [Theory]
        [InlineData ( 0, "... clientFile /a.cs\n", "", FileStatus.InDepot )]
        [InlineData ( 0, "... clientFile /a.cs\n... action add\n", "", FileStatus.OpenedForAdd )]
        [InlineData ( 0, "... clientFile /a.cs\n... action edit\n", "", FileStatus.OpenedForEdit )]
        [InlineData ( 0, "... clientFile /a.cs\n... action delete\n", "", FileStatus.OpenedForDelete )]
        [InlineData ( 0, "... clientFile /a.cs\n... action branch\n", "", FileStatus.OpenedForBranch )]
        [InlineData ( 0, "... clientFile /a.cs\n... action integrate\n", "", FileStatus.OpenedForIntegrate )]
        [InlineData ( 0, "", "/a.cs - no such file(s).\n", FileStatus.NotInDepot )]
        [InlineData ( 0, "", "/a.cs - file(s) not in client view.\n", FileStatus.Error )]
        [InlineData ( 1, "... clientFile /a.cs\n", "", FileStatus.Error )]
        internal void GetFileStatusReadsFstat ( int exit, string output, string errors, FileStatus status ) {
            Assert.Equal ( status, new P4Wrapper ( new Fstat ( exit, output, errors ), new MultiLogger () ).GetFileStatus ( "/a.cs" ) );
        }

        [Fact]
        public void RenameFollowsTheStatusOfBothNames () {
            // Three pairs are renamed in one event: a file opened for add, an edited file with
            // local changes, and an unchanged file moved onto a target that is opened for edit.
            var files = Submitted ( "edited.cs", "target.cs", "kept.cs" );
            var added = Write ( "added.cs" );
            P4 ( "add \"" + added + "\"" );
            var addedRenamed = Path.Combine ( Dir, "added2.cs" );
            P4 ( "edit \"" + files[ 0 ] + "\"" );
            File.WriteAllText ( files[ 0 ], "changed" );
            var editedRenamed = Path.Combine ( Dir, "edited2.cs" );
            P4 ( "edit \"" + files[ 1 ] + "\"" );
            // The host moves files on disk before raising the event, and File.Move throws if the
            // destination exists, so the target must be gone for kept.cs to move onto it.
            File.Delete ( files[ 1 ] );
            Host.Run ( "rename", added, addedRenamed, files[ 0 ], editedRenamed, files[ 2 ], files[ 1 ] );
            Assert.Equal ( "none", Status ( added ) );
            // A file opened for add is not branched: its old name drops out of Perforce and the
            // new name is added.
            Assert.Equal ( "add", Status ( addedRenamed ) );
            Assert.Equal ( "delete", Status ( files[ 0 ] ) );
            Assert.Equal ( "branch", Status ( editedRenamed ) );
            Assert.Equal ( "changed", File.ReadAllText ( editedRenamed ) );
            // A target opened for edit holds work of its own: the rename stops.
            Assert.Equal ( "depot", Status ( files[ 2 ] ) );
            Assert.Contains ( "P4Vs Errors: Error: target file " + files[ 1 ] + " status is OpenedForEdit", Output );
        }

        [Fact]
        public void DeleteFollowsTheStatus () {
            // An added file is reverted rather than deleted, and it stays on disk; a file opened
            // for edit is opened for delete.
            var edited = Submitted ( "edited.cs" )[ 0 ];
            var added = Write ( "added.cs" );
            P4 ( "add \"" + added + "\"" );
            P4 ( "edit \"" + edited + "\"" );
            using (new Answer ( "OK" )) {
                Host.Run ( "delete", added, edited );
            }
            Assert.Equal ( "none", Status ( added ) );
            Assert.True ( File.Exists ( added ) );
            Assert.Equal ( "delete", Status ( edited ) );
        }

        [Fact]
        public void SaveFollowsTheStatus () {
            var deleted = Submitted ( "deleted.cs" )[ 0 ];
            P4 ( "delete \"" + deleted + "\"" );
            var added = Write ( "added.cs" );
            P4 ( "add \"" + added + "\"" );
            // The file opened for delete is reopened for edit on save, while the added file keeps
            // its add and no edit is run for it.
            Host.Run ( "save", deleted, added );
            Assert.Equal ( "edit", Status ( deleted ) );
            Assert.Equal ( "add", Status ( added ) );
            Assert.DoesNotContain ( "p4.exe edit \"" + added, Output );
        }

        [Fact]
        public void AfterSaveActsOnlyOnTheCookieOfTheLastBeforeSave () {
            // The first save gives cookie 1 to new.cs and adds it; reverting and deleting it then
            // bring its status back to none, so any later add shows up in the assert.
            var file = Path.Combine ( Dir, "new.cs" );
            Host.Run ( "save", file );
            P4 ( "revert \"" + file + "\"" );
            File.Delete ( file );
            // Cookie 2 never got a before-save, so its after-save must be ignored; only the
            // after-save for cookie 1 matches.
            Host.Package.OnBeforeSave ( 1 );
            Host.Package.OnAfterSave ( 2 );
            Host.Package.OnAfterSave ( 1 );
            Assert.Equal ( "none", Status ( file ) );
        }

        [Fact]
        public void ConfirmationIsAskedFromTwoItemsForViewsAndFromOneForRevertAndDelete () {
            var files = Submitted ( "a.cs", "b.cs" );
            P4 ( "edit \"" + files[ 0 ] + "\"" );
            using (var answer = new Answer ( "Cancel" )) {
                Host.Run ( "diff", files[ 0 ] );
                Assert.Equal ( 0, answer.Shown );
                Host.Run ( "diff", files );
                Host.Run ( "revert", files[ 0 ] );
                Host.Run ( "delete", files[ 1 ] );
                Assert.Equal ( 3, answer.Shown );
            }
            Assert.Equal ( new[] { "-D " + files[ 0 ] }, P4WinRequests ( 1 ) );
            Assert.Equal ( "edit", Status ( files[ 0 ] ) );
            Assert.Equal ( "depot", Status ( files[ 1 ] ) );
        }

        /// <summary>
        /// Two private handlers carry the same command set and id, one marked as the query handler.
        /// </summary>
        private class Target {
            public int Execs, Queries;
            [OleCommandHandler ( "0b0a3c4e-2f1d-4b8e-9a55-6c7d8e9f0a1b", 1u )]
            private void Run ( object sender, EventArgs e ) { Execs++; }
            [OleCommandHandler ( "0b0a3c4e-2f1d-4b8e-9a55-6c7d8e9f0a1b", 1u, HandlerKind.Query )]
            private void Query ( object sender, EventArgs e ) { Queries++; }
        }

        [Fact]
        public void GeneratorPairsExecAndQueryHandlersOfOneIdIntoOneCommand () {
            var commands = new OleMenuCommandService ( new ServiceContainer () );
            var target = new Target ();
            OleCommandHandlerGenerator.GenerateCommands ( commands, target );
            var command = ( OleMenuCommand ) commands.FindCommand ( new CommandID ( new Guid ( "0b0a3c4e-2f1d-4b8e-9a55-6c7d8e9f0a1b" ), 1 ) );
            command.Invoke ();
            // Reading OleStatus raises the command's query event, which is what runs the query
            // handler.
            var status = command.OleStatus;
            Assert.Equal ( 1, target.Execs );
            Assert.Equal ( 1, target.Queries );
        }
    }
}
