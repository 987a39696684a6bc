/*
 * Builds a case-insensitive index from object path to (package, export) for every export of class
 * Music in the install's Music packages and System/Engine.u. It then turns a path into the
 * export's raw data plus the uncompressed length stored just after that data, and hands both to
 * UEMp2SoundStream, either decoded whole or as a stream. SetSource must run before any lookup.
 * Every member that reads the index takes the one lock and builds the index lazily through
 * EnsureIndexLocked; a new root drops the index so the next lookup rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZALMERA.Core;
using UELib;
using UELib.Core;

namespace ZALMERA.UEScript
{
    /// <summary>
    /// Index of the shipped Music exports of an install (Music packages plus Engine.u), handing their MP2 payloads to the decoder.
    /// </summary>
    public sealed class UEMusicCatalog {
        /// <summary>
        /// One process-wide catalog; the frontend points it at an install with SetSource.
        /// </summary>
        public static readonly UEMusicCatalog Shared=new UEMusicCatalog();
        /// <summary>
        /// Guards both _root and _byPath, which are always read and replaced together.
        /// </summary>
        readonly object _lock=new object();
        string _root;
        /// <summary>
        /// Null means the index is not built yet; SetSource nulls it whenever the root changes.
        /// </summary>
        Dictionary<string, (UnrealPackage Pkg,UExportTableItem Exp)> _byPath;

        public string Root { get { return _root; } }

        public void SetSource(string installRoot) {
            if (installRoot==null) throw new ArgumentNullException("installRoot");
            string root=Path.GetFullPath(installRoot);
            lock (_lock) {
                // Both roots are resolved through PhysicalPath and compared ignoring case, so
                // another spelling of the same directory keeps the built index instead of
                // reloading every package.
                if (_root!=null&&string.Equals(UEClassRegistry.PhysicalPath(root),UEClassRegistry.PhysicalPath(_root),StringComparison.OrdinalIgnoreCase)) return;
                _root=root;
                _byPath=null;
            }
        }

        /// <summary>
        /// The caller must hold _lock; the index is built at most once per root, and a failure
        /// leaves it null so the next call retries.
        /// </summary>
        void EnsureIndexLocked() {
            if (_byPath!=null) return;
            if (_root==null) throw new InvalidOperationException("music catalog without an install root — the frontend did not set the source");
            if (UEInstallPath.Dir(Path.Combine(_root,"Music"))==null) throw new DirectoryNotFoundException("the install has no Music directory under "+_root);
            var by=new Dictionary<string,(UnrealPackage,UExportTableItem)>(StringComparer.OrdinalIgnoreCase);
            string engine=UEInstallPath.ScriptPackageFile(_root,"Engine")
                ?? throw new FileNotFoundException("the install has no System/Engine.u under "+_root);
            // Engine.u is scanned after the Music packages, and a path found twice anywhere throws
            // rather than letting one export shadow another.
            foreach (var file in UEInstallPath.PackageFiles(_root,"Music").Append(engine)) {
                var pkg=UnrealLoader.LoadPackage(file,FileAccess.Read);
                foreach (var exp in pkg.Exports) {
                    if (!string.Equals(exp.Class?.ObjectName?.ToString(),"Music",StringComparison.OrdinalIgnoreCase)) continue;
                    // The key is the package name, a dot, then the export's own path; Payload
                    // later checks this against the loaded object's GetPath.
                    string path=pkg.PackageName+"."+exp.GetPath();
                    if (!by.TryAdd(path,(pkg,exp))) throw new InvalidDataException("duplicate exact music path "+path);
                }
            }
            _byPath=by;
        }

        public void WarmIndex() { lock (_lock) EnsureIndexLocked(); }

        /// <summary>Every indexed Music path.</summary>
        public IReadOnlyList<string> Paths { get { lock (_lock) { EnsureIndexLocked(); return _byPath.Keys.OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToList(); } } }
        /// <summary>
        /// The argument is returned exactly as given, not the stored key, so its casing is the
        /// caller's; the lookup itself ignores case.
        /// </summary>
        public string Canonical(string objectPath) {
            if (string.IsNullOrEmpty(objectPath)) throw new ArgumentException("empty music path");
            lock (_lock) { EnsureIndexLocked(); if (_byPath.ContainsKey(objectPath)) return objectPath; throw new InvalidOperationException("Music '"+objectPath+"' — not a shipped export"); }
        }
        public UEPcm LoadPcm(string objectPath)
        {
            string path; int endBytes;
            return UEMp2SoundStream.ShippedPcm(Payload(objectPath,out path,out endBytes),endBytes,false,path);
        }

        public UEMp2SoundStream OpenStream(string objectPath)
        {
            string path; int endBytes;
            var stream=new UEMp2SoundStream(Payload(objectPath,out path,out endBytes),endBytes,path);
            // Stereo music whose loop length is an odd number of samples is refused before the
            // stream reaches any caller.
            if (stream.Channels==2 && (stream.LoopSamples&1)!=0)
                throw new NotSupportedException(path+": stereo music loop — odd number of samples (STOP)");
            return stream;
        }

        /// <summary>The raw payload of a Music export and the uncompressed length stored in the 16 bytes after its data.</summary>
        byte[] Payload(string objectPath,out string path,out int endBytes) {
            // Canonical takes and releases the lock on its own before this block takes it again.
            path=Canonical(objectPath);
            lock (_lock) {
                var hit=_byPath[path]; var pkg=hit.Pkg; var exp=hit.Exp;
                // The first access to any export of a package constructs and registers the whole
                // package, so later exports of it skip this.
                if (exp.Object==null) pkg.InitializePackage(UnrealPackage.InitFlags.Construct|UnrealPackage.InitFlags.RegisterClasses);
                var m=exp.Object as UMusic;
                if(m==null) throw new InvalidDataException($"{pkg.FullPackageName}: Music export {exp.ObjectName} parsed as {exp.Object?.GetType().Name}");
                // Guards against the index pointing at a different object than the one the package
                // actually built.
                if(!string.Equals(m.GetPath(),path,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("music index path "+path+" is not the object path "+m.GetPath());
                m.Load<UObjectRecordStream>();
                m.RawData.LoadData(pkg.Stream);
                var data=m.RawData.ElementData ?? throw new InvalidDataException(path+": the music has no data");
                string format=m.FileType?.ToString() ?? "None";
                // Versions up to 74 are refused before the trailer is read, since their layout has
                // no uncompressed length after the data.
                if (pkg.Version<=74) throw new NotSupportedException($"{path}: package version {pkg.Version} without mUncompressedLength — STOP");
                var trailer=new byte[16];
                long old=pkg.Stream.AbsolutePosition;
                try {
                    // The trailer sits directly after the stored data; checked makes an
                    // overflowing offset throw instead of wrapping.
                    pkg.Stream.AbsolutePosition=checked(m.RawData.StorageOffset+m.RawData.StorageSize);
                    if(pkg.Stream.EndianAgnosticRead(trailer,0,16)!=16) throw new EndOfStreamException(path+": UMusic tail");
                } finally { pkg.Stream.AbsolutePosition=old; }
                // The length is the last four bytes of the trailer, read in the machine's byte
                // order.
                endBytes=BitConverter.ToInt32(trailer,12);
                if(endBytes==0) throw new InvalidDataException(path+": Data.mUncompressedLength == 0 (shipped assert UnAudio.cpp:0x80f)");
                // The format is checked only after the trailer is read, so a bad trailer is
                // reported before an unsupported format.
                if (!format.Equals("mp2",StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException(path+": music format "+format);
                return data;
            }
        }
    }
}
