/*
 * Lists each directory under a path whose total size exceeds an optional threshold, largest first.
 * Main first scans the arguments for -w, -h/-?, -v and -min and checks the path. It then builds
 * the tree, filters it with BigEnough, and prints each size scaled to MB, KB or bytes. Every error
 * prints help, which waits for a key when -w was given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Syvabex.K_Lib;
using Syvabex.K_Lib.IO;

namespace K_Utils.K_Tree
{
    internal class Program
    {
        /// <summary>
        /// The threshold in bytes, set by -min. BigEnough requires strictly more, and since every
        /// FullSize is at least 1, the default of 0 lets every directory pass.
        /// </summary>
        private static long minSize = 0;
        private static bool waitKey;

        private static void Exit()
        {
            if (waitKey)
            {
                Console.Write( "Press any key..." );
                Console.ReadKey();
            }
        }

        private static void Help()
        {
            Console.WriteLine();
            Console.WriteLine( "Usage: k-tree path [options]" );
            Console.WriteLine( "Example: k-tree c:\\ -w -v Verbose -min 10M" );
            Console.WriteLine();
            Console.WriteLine( "Options:" );
            Console.WriteLine();
            Console.WriteLine( "-?: Display help" );
            Console.WriteLine( "-h: Display help" );
            Console.WriteLine( "-w: Don't exit until key is pressed" );
            Console.WriteLine( "-v <verbosity>: verbosity level, one of [ Silent | Normal | Verbose ]" );
            Console.WriteLine( "-min <size>: display only if bigger than <size>[K|M]" );
            Console.WriteLine();
            Console.WriteLine( "Use suffix 'K' for kilobytes, 'M' for megabytes, no prefix for bytes" );
            Console.WriteLine();
            Exit();
        }

        private static bool BigEnough( K_Directory directory )
        {
            return directory.FullSize > minSize;
        }

        private static void Main( string[] args )
        {
            var programArgs = new List<string>( args );
            waitKey = programArgs.Contains( "-w" );
            var showHelp = programArgs.Contains( "-h" ) || programArgs.Contains( "-?" );

            // With no arguments there is no path, so help is shown instead.
            if (showHelp || programArgs.Count < 1)
            {
                Help();
                return;
            }

            // The path is read by position, so it must come before any option.
            var path = args[0];
            var verbosityIndex = programArgs.IndexOf( "-v" );
            // Without -v the verbosity is Normal. A missing value after -v, or an unknown level
            // (matched case-sensitively), throws and lands in the catch.
            if (verbosityIndex == -1) K_Lib.Verbosity = Verbosity.Normal;
            else
            {
                try
                {
                    K_Lib.Verbosity = (Verbosity)Enum.Parse( typeof( Verbosity ), programArgs[verbosityIndex + 1] );
                }
                catch
                {
                    Console.WriteLine();
                    Console.WriteLine( "Error: -v switch should be followed by one of [Silent|Normal|Verbose]" );
                    Help();
                    return;
                }
            }

            var minsizeIndex = programArgs.IndexOf( "-min" );
            if (minsizeIndex >= 0)
            {
                try
                {
                    var minsizeString = programArgs[minsizeIndex + 1];
                    // An empty value makes this index -1 and throws, which is reported the same
                    // way as a bad number.
                    var lastChar = minsizeString[minsizeString.Length - 1];
                    var multi = 1;
                    // Only the last character is checked for a suffix, so "10M" gives 10 ×
                    // 1,048,576 = 10,485,760 bytes while "512" stays in bytes.
                    if (lastChar == 'K' || lastChar == 'k')
                    {
                        multi = 1024;
                        minsizeString = minsizeString.Remove( minsizeString.Length - 1 );
                    }
                    else if (lastChar == 'M' || lastChar == 'm')
                    {
                        multi = 1024 * 1024;
                        minsizeString = minsizeString.Remove( minsizeString.Length - 1 );
                    }
                    minSize = long.Parse( minsizeString ) * multi;
                }
                catch
                {
                    Console.WriteLine();
                    Console.WriteLine( "Error: -min switch should be followed by number" );
                    Help();
                    return;
                }
            }

            // This check runs before building K_Directory, whose constructor throws for a missing
            // directory.
            if (!Directory.Exists( path ))
            {
                Console.WriteLine( "ERROR: Directory \"{0}\" does not exist", path );
                Help();
                return;
            }

            var root = new K_Directory( path );
            // Children holds the root and every descendant, so the listing covers the whole tree
            // and not just the top-level folders.
            var sizedChildren = root.Children.FindAll( BigEnough );
            sizedChildren.Sort();
            foreach (var childDirectory in sizedChildren)
            {
                // Integer division truncates, so 15,000,000 bytes is above 10,485,760 and prints
                // as 14 MB. Sizes above 10,240 bytes and up to 10 MB print in KB.
                if (childDirectory.FullSize > 1024 * 1024 * 10)
                    Console.WriteLine( "{0,8:N0} MB {1}", childDirectory.FullSize/(1024*1024), childDirectory.Info.FullName );
                else if (childDirectory.FullSize > 1024 * 10)
                    Console.WriteLine( "{0,8:N0} KB {1}", childDirectory.FullSize/1024, childDirectory.Info.FullName );
                else
                    Console.WriteLine( "{0,8:N0} bytes {1}", childDirectory.FullSize, childDirectory.Info.FullName );
            }

            if (waitKey)
            {
                Console.Write( "Press any key..." );
                Console.ReadKey();
            }
        }
    }
}
