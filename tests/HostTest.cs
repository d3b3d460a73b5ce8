using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VsHost;
using Xunit;

[assembly: CollectionBehavior ( DisableTestParallelization = true )]

namespace BradaVia.P4Vs.Tests {
    /// <summary>
    /// Each test gets a fresh P4ROOT and a fresh folder of files, with stubs/ on PATH, and loads the
    /// package through the Visual Studio stand-in's own loading code.
    /// </summary>
    public abstract class HostTest {
        protected static readonly string Stubs = FindStubs ();
        protected readonly string Dir = NewFolder ();
        protected readonly Host Host = new Host ();

        static HostTest () {
            Environment.SetEnvironmentVariable ( "PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable ( "PATH" ) );
        }

        protected HostTest () {
            Environment.SetEnvironmentVariable ( "P4ROOT", NewFolder () );
            Host.Load ();
        }

        private static string FindStubs () {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists ( Path.Combine ( dir, "stubs", "p4.exe" ) )) {
                dir = Path.GetDirectoryName ( dir.TrimEnd ( Path.DirectorySeparatorChar ) );
            }
            return Path.Combine ( dir, "stubs" );
        }

        private static string NewFolder () {
            var dir = Path.Combine ( Path.GetTempPath (), Guid.NewGuid ().ToString ( "N" ) );
            Directory.CreateDirectory ( dir );
            return dir;
        }

        protected string Output {
            get { return Host.Output.ToString (); }
        }

        /// <summary>Writes a file under the test's folder, making its folders, and gives its path.</summary>
        protected string Write ( string name, string text = "text" ) {
            var path = Path.Combine ( Dir, name );
            Directory.CreateDirectory ( Path.GetDirectoryName ( path ) );
            File.WriteAllText ( path, text );
            return path;
        }

        /// <summary>Writes the files and puts them into the depot.</summary>
        protected string[] Submitted ( params string[] names ) {
            var paths = names.Select ( n => Write ( n ) ).ToArray ();
            foreach (var path in paths) {
                P4 ( "add \"" + path + "\"" );
            }
            P4 ( "submit" );
            return paths;
        }

        /// <summary>Runs the p4 stand-in as a user would and gives what it printed.</summary>
        protected static string P4 ( string args ) {
            string output, errors;
            new CommandExec ( new MultiLogger () ).Exec ( Path.Combine ( Stubs, "p4.exe" ), args, Path.GetTempPath (), out output, out errors );
            return output + errors;
        }

        /// <summary>The action a file is opened for, "depot" for a file in the depot and not opened, or "none".</summary>
        protected static string Status ( string path ) {
            var fstat = P4 ( "fstat \"" + path + "\"" );
            var action = fstat.Split ( '\n' ).FirstOrDefault ( l => l.StartsWith ( "... action " ) );
            return action != null ? action.Substring ( 11 ) : fstat.Contains ( "clientFile" ) ? "depot" : "none";
        }

        /// <summary>The requests p4win got, sorted, once at least count of them came (p4win is not waited for).</summary>
        protected static string[] P4WinRequests ( int count ) {
            var log = Path.Combine ( Environment.GetEnvironmentVariable ( "P4ROOT" ), "p4win.log" );
            for (int i = 0; i < 100 && ( !File.Exists ( log ) || File.ReadAllLines ( log ).Length < count ); i++) {
                Thread.Sleep ( 50 );
            }
            return File.Exists ( log ) ? File.ReadAllLines ( log ).OrderBy ( l => l ).ToArray () : new string[ 0 ];
        }

        /// <summary>
        /// Answers every message box shown while it is not disposed by pressing the named button;
        /// Shown counts them. Its timer ticks in the box's own modal loop.
        /// </summary>
        protected sealed class Answer : IDisposable {
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            public int Shown;

            public Answer ( string button ) {
                timer.Tick += ( s, e ) => {
                    foreach (var form in Application.OpenForms.Cast<Form> ().ToList ()) {
                        var press = Controls ( form ).OfType<Button> ().FirstOrDefault ( b => b.Text.Replace ( "&", "" ) == button );
                        if (press != null) {
                            Shown++;
                            press.PerformClick ();
                        }
                    }
                };
                timer.Start ();
            }

            private static Control[] Controls ( Control c ) {
                return c.Controls.Cast<Control> ().SelectMany ( x => new[] { x }.Concat ( Controls ( x ) ) ).ToArray ();
            }

            public void Dispose () {
                timer.Dispose ();
            }
        }
    }
}
