/*
 * Covers the engine helpers: state saved to and loaded from StateStore.StateDir, JSON with
 * data-member names, a SHA-256 file hash with a progress callback, manifest paths resolved under
 * the install folder, and a native move that overwrites its target.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Launcher.Engine.Manifest;
using Launcher.Engine.State;
using Launcher.Engine.Util;
using Xunit;

namespace Launcher.Tests
{
    public sealed class UtilTests : InDir
    {
        [Fact]
        public void StateSavesAndLoadsAndAMalformedFileLoadsFresh()
        {
            StateStore.Save(Dir, new LauncherState { HighestSequence = 9 });
            Assert.Equal(9, StateStore.Load(Dir).HighestSequence);

            // Truncated JSON is written over the saved state, and Load must then give a fresh
            // state instead of throwing.
            File.WriteAllText(Path.Combine(StateStore.StateDir(Dir), "state.json"), "{\"highestSequence\":");
            LauncherState fresh = StateStore.Load(Dir);
            Assert.Equal(0, fresh.HighestSequence);
            Assert.Empty(fresh.Files);
            Assert.Empty(fresh.Mirrors);
        }

        [Fact]
        public void JsonUsesTheDataMemberNamesAndRefusesMalformedInput()
        {
            byte[] json = Json.ToBytes(new GameInfo { Exe = "a.exe", LoginPort = 7 });
            // Keys follow declaration order and the data-member names, and an unset LoginHost is
            // written as null rather than left out.
            Assert.Equal("{\"exe\":\"a.exe\",\"loginHost\":null,\"loginPort\":7}", Encoding.UTF8.GetString(json));
            Assert.Equal(7, Json.FromBytes<GameInfo>(json).LoginPort);
            Assert.Throws<InvalidDataException>(() => Json.FromBytes<GameInfo>(Encoding.UTF8.GetBytes("[1,")));
            // Broken syntax and a string where a number belongs both surface as
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Json.FromBytes<GameInfo>(Encoding.UTF8.GetBytes("{\"loginPort\":\"x\"}")));
        }

        [Fact]
        public void HashIsLowercaseSha256AndCountsEveryByte()
        {
            File.WriteAllText(Local("abc"), "abc");
            long counted = 0;
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
                         Hashing.Sha256File(Local("abc"), n => counted += n, CancellationToken.None));
            // The callback receives counts of bytes read, and they add up to the three-byte file.
            Assert.Equal(3, counted);
        }

        [Fact]
        public void ToLocalStaysInsideTheInstallFolder()
        {
            Assert.Equal(Path.Combine(Path.GetFullPath(Dir), "a", "b.txt"), PathSafety.ToLocal(Dir, "a/b.txt"));
            // A path that climbs out of Dir is refused rather than resolved.
            Assert.Throws<ArgumentException>(() => PathSafety.ToLocal(Dir, "../b.txt"));
        }

        [Fact]
        public void ReplaceMoveReplacesAnExistingFile()
        {
            File.WriteAllText(Local("new"), "new");
            File.WriteAllText(Local("old"), "old");
            // The target already exists, so the move must overwrite it and leave no source behind.
            NativeFile.ReplaceMove(Local("new"), Local("old"));
            Assert.Equal("new", Read("old"));
            Assert.False(File.Exists(Local("new")));
        }
    }
}
