/*
 * Builds a directory tree for size reporting, where each node's Children is a flattened list of
 * the node itself followed by every readable descendant, with reparse points skipped. Size adds up
 * a node's own file lengths, and FullSize adds up Size across that list. Each value is computed
 * once and then cached.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Syvabex.K_Lib.IO
{
    public class K_Directory : IComparable<K_Directory>
    {
        /// <summary>
        /// Shared by every instance, so verbose progress lines from any directory appear at most
        /// once per 500 ms.
        /// </summary>
        private static DateTime lastOutput = DateTime.MinValue;
        /// <summary>
        /// Setting AttributesToSkip to zero keeps hidden and system files in the total, and
        /// unreadable entries are skipped rather than throwing.
        /// </summary>
        private static readonly EnumerationOptions readableOnly = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
        /// <summary>
        /// Skipping reparse points keeps linked folders and junctions out of the recursion.
        /// </summary>
        private static readonly EnumerationOptions readableNoLinks = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };

        private readonly DirectoryInfo directoryInfo;

        private List<K_Directory> children;
        /// <summary>
        /// A value of -1 marks a size that has not been computed yet, and each cached value lasts
        /// for the object's lifetime.
        /// </summary>
        private long fullSize = -1;
        private long size = -1;

        public DirectoryInfo Info { get { return directoryInfo; } }

        public long Size
        {
            get
            {
                if (size <= -1) return this.size = ComputeSize();
                return this.size;
            }
        }

        public long FullSize
        {
            get
            {
                if (fullSize <= -1) return fullSize = ComputeFullSize();
                return this.fullSize;
            }
        }

        public List<K_Directory> Children
        {
            get
            {
                if (children == null) LoadChildren();
                return children;
            }
        }

        public K_Directory( string path )
            : this( new DirectoryInfo( path ) )
        {
        }

        public K_Directory( DirectoryInfo directoryInfo )
        {
            if (!directoryInfo.Exists) throw new DirectoryNotFoundException();
            this.directoryInfo = directoryInfo;
        }

        private static bool AllowOutput()
        {
            var now = DateTime.Now;
            if ((now - lastOutput).TotalMilliseconds < 500) return false;
            lastOutput = now;
            return true;
        }

        private long ComputeSize()
        {
            if (K_Lib.Verbosity == Verbosity.Verbose && AllowOutput()) Console.WriteLine( "Computing " + directoryInfo.FullName );
            // The total starts at 1, so a directory holding files of 100 and 50 bytes reports 151,
            // and an empty one reports 1.
            var size = 1L;
            var files = directoryInfo.GetFiles( "*", readableOnly );
            for (var i = 0; i < files.Length; i++)
                size += files[i].Length;
            return size;
        }

        private long ComputeFullSize()
        {
            long fullSize = 0;
            // Children begins with this directory, so the sum covers its own files plus those of
            // every descendant.
            foreach (var childDirectory in Children)
                fullSize += childDirectory.Size;
            return fullSize;
        }

        private void LoadChildren()
        {
            if (K_Lib.Verbosity == Verbosity.Verbose && AllowOutput()) Console.WriteLine( "Reading " + directoryInfo.FullName );
            children = new List<K_Directory>();
            children.Add( this );
            // Each subdirectory's own Children (itself first, then its subtree) is appended,
            // giving a depth-first listing with each parent before its children.
            var directories = directoryInfo.GetDirectories( "*", readableNoLinks );
            for (var i = 0; i < directories.Length; i++)
                children.AddRange( new K_Directory( directories[i] ).Children );
        }

        int IComparable<K_Directory>.CompareTo( K_Directory other )
        {
            // The comparison is reversed so that List.Sort puts the largest trees first.
            if (FullSize > other.FullSize) return -1;
            if (FullSize < other.FullSize) return 1;
            return 0;
        }
    }
}
