/*
 * End-to-end tests that start the k-tree program as a separate dotnet process against a temporary
 * tree and compare its console lines with an expected listing. xUnit makes a new instance for each
 * test, so every test gets a fresh tree from the constructor, and Dispose removes it. Run captures
 * standard output only, so the error lines checked here must come on standard output. The key-wait
 * test runs the program under script so that it has a terminal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace K_Utils.K_Tree.Tests
{
    // Runs the built k-tree as a user does, on a tree of known sizes. Each directory counts 1 byte
    // beside its files, so: root 2 MB + 1, big 11 MB + 1, mid 20,278 + 1 + small's 201 = exactly 20 KB.
    // "locked" can't be read and counts its 1 byte; "mid/up" links back to root and is not followed.
    public class ProgramTests : IDisposable
    {
        private static readonly string KTreeDll = typeof( Syvabex.K_Lib.IO.K_Directory ).Assembly.Location;

        /// <summary>
        /// Runs before the constructor body, so every MakeFile path sits under a new, uniquely
        /// named directory.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory( "k-tree-" ).FullName;
        private readonly string[] listing;

        public ProgramTests()
        {
            // SetLength gives each file its size without writing data, so 2 * 1024 * 1024 is
            // 2,097,152 bytes.
            MakeFile( "root.bin", 2 * 1024 * 1024 );
            MakeFile( "big/big.bin", 11 * 1024 * 1024 );
            MakeFile( "mid/mid.bin", 20278 );
            MakeFile( "mid/small/small.bin", 200 );
            // Made with no permission bits, so Dispose has to restore them before it deletes the
            // tree.
            Directory.CreateDirectory( Path.Combine( root, "locked" ), UnixFileMode.None );
            Directory.CreateSymbolicLink( Path.Combine( root, "mid", "up" ), root );
            // Root traced: 2,097,153 + 11,534,337 + 20,480 + 1 locked = 13,651,971 bytes, about
            // 13.02 MB, shown as 13 MB; sizes are right-aligned in 8 characters.
            listing = new[]
            {
                "      13 MB " + root,
                "      11 MB " + Path.Combine( root, "big" ),
                "      20 KB " + Path.Combine( root, "mid" ),
                "     201 bytes " + Path.Combine( root, "mid", "small" ),
                "       1 bytes " + Path.Combine( root, "locked" ),
            };
        }

        public void Dispose()
        {
            // The recursive delete has to list "locked", which it can't do while the directory has
            // no rights.
            File.SetUnixFileMode( Path.Combine( root, "locked" ), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute );
            Directory.Delete( root, true );
        }

        private void MakeFile( string name, long length )
        {
            var path = Path.Combine( root, name );
            Directory.CreateDirectory( Path.GetDirectoryName( path ) );
            using (var file = File.Create( path )) file.SetLength( length );
        }

        private static string[] Run( params string[] args )
        {
            var start = new ProcessStartInfo( "dotnet" ) { RedirectStandardOutput = true };
            if (Environment.IsPrivilegedProcess)
            {
                // Root may read any directory: drop that right, as "locked" is unreadable to a user.
                start.FileName = "setpriv";
                // setpriv then starts the following arguments, dotnet and the program, without
                // those rights.
                start.ArgumentList.Add( "--bounding-set=-dac_override,-dac_read_search" );
                start.ArgumentList.Add( "dotnet" );
            }
            start.ArgumentList.Add( KTreeDll );
            foreach (var arg in args) start.ArgumentList.Add( arg );
            using (var process = Process.Start( start ))
            {
                // Output is read to the end before waiting, so a full pipe can't block the child
                // while the test waits.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Splitting on '\n' and dropping empty entries removes the final newline's empty
                // tail.
                return output.Split( '\n', StringSplitOptions.RemoveEmptyEntries );
            }
        }

        [Fact]
        public void ListsEveryDirectoryWithItsTreeSizeLargestFirst()
        {
            Assert.Equal( listing, Run( root ) );
        }

        [Fact]
        public void MinLeavesOutDirectoriesAtOrBelowTheSize()
        {
            // mid is exactly 20 KB and is left out at 20K, so only root and big remain; at 12M
            // only root's 13 MB is kept.
            Assert.Equal( listing.Take( 2 ), Run( root, "-min", "20K" ) );
            Assert.Equal( listing.Take( 1 ), Run( root, "-min", "12M" ) );
        }

        [Fact]
        public void VerbosePrintsProgress()
        {
            Assert.Equal( "Reading " + root, Run( root, "-v", "Verbose" )[0] );
            // Without -v no progress line comes first.
            Assert.Equal( listing[0], Run( root )[0] );
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            Assert.Equal( "Usage: k-tree path [options]", Run( "-h" )[0] );
        }

        [Fact]
        public void BadArgumentsPrintTheirErrorThenUsage()
        {
            var missing = Path.Combine( root, "missing" );
            AssertErrorThenUsage( "Error: -v switch should be followed by one of [Silent|Normal|Verbose]", root, "-v", "Loud" );
            AssertErrorThenUsage( "Error: -min switch should be followed by number", root, "-min", "10X" );
            AssertErrorThenUsage( "ERROR: Directory \"" + missing + "\" does not exist", missing );
        }

        private static void AssertErrorThenUsage( string error, params string[] args )
        {
            var lines = Run( args );
            Assert.Equal( error, lines[0] );
            Assert.Equal( "Usage: k-tree path [options]", lines[1] );
        }

        [Fact]
        public async Task WaitsForAKeyBeforeExit()
        {
            // script runs this string through a shell, hence the quoted paths.
            var command = "dotnet '" + KTreeDll + "' '" + root + "' -w";
            // -q hides script's own messages, -e returns the child's exit code and /dev/null
            // discards the typescript.
            var start = new ProcessStartInfo( "script", new[] { "-qec", command, "/dev/null" } )
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start( start ))
            {
                // Reading starts before the key is sent, so output can't stall the child.
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write( "x" );
                process.StandardInput.Flush();
                Assert.True( process.WaitForExit( 30000 ), "k-tree -w did not exit after a key" );
                var text = await output;
                // The terminal turns each '\n' into "\r\n", and the prompt comes after the last
                // listing line.
                Assert.Contains( listing[4] + "\r\nPress any key...", text );
                Assert.Equal( 0, process.ExitCode );
            }
        }
    }
}
