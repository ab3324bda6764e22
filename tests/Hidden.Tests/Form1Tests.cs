using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace Hidden.Tests
{
    // Each test runs in its own temporary current folder, with a Form1 made as Program makes it.
    public class Form1Tests : IDisposable
    {
        private readonly string oldDirectory = Environment.CurrentDirectory;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Form1 form;

        public Form1Tests()
        {
            Directory.CreateDirectory(folder);
            // Archives and unpacked files use relative paths, so everything lands in the temporary
            // folder.
            Environment.CurrentDirectory = folder;
            form = new Form1();
        }

        public void Dispose()
        {
            form.Dispose();
            // The old folder is restored before the delete, because Windows will not remove a
            // process's current directory.
            Environment.CurrentDirectory = oldDirectory;
            Directory.Delete(folder, true);
        }

        object Call(string method, params object[] args)
        {
            // Invoke wraps any exception thrown by the method in a TargetInvocationException.
            return typeof(Form1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }

        static byte[] Bytes(int length, int seed)
        {
            byte[] b = new byte[length];
            for (int i = 0; i < length; i++)
                b[i] = (byte)(seed + i * 7);
            return b;
        }

        [Fact]
        public void UnpackWritesEachFileWithItsRealSize()
        {
            string[] names = { "top/a.txt", "top/sub/b.bin" };
            byte[][] contents = { Bytes(21, 1), Bytes(32, 2) };
            byte[] archive = new byte[32 + 2 * 288 + 32 + 32];
            // 0xEE filler after the 21-byte file shows whether unpack copies the whole 32-byte
            // slot instead of the real size.
            for (int i = 0; i < archive.Length; i++)
                archive[i] = 0xEE;
            int data = 32 + 2 * 288;
            for (int k = 0; k < 2; k++)
            {
                // Layout is a 32-byte header, then 288-byte entries: the name in 256 zeroed bytes,
                // the offset at 256, the slot size at 260 and the real size at 264. Data starts at
                // 32 + 2 * 288 = 608.
                int entry = 32 + k * 288;
                Array.Clear(archive, entry, 256);
                Encoding.ASCII.GetBytes(names[k]).CopyTo(archive, entry);
                BitConverter.GetBytes(data).CopyTo(archive, entry + 256);
                BitConverter.GetBytes(32).CopyTo(archive, entry + 260);
                BitConverter.GetBytes(contents[k].Length).CopyTo(archive, entry + 264);
                contents[k].CopyTo(archive, data);
                data += 32;
            }
            File.WriteAllBytes("game.dat", archive);

            Call("unpack", "game.dat");

            for (int k = 0; k < 2; k++)
                Assert.Equal(contents[k], File.ReadAllBytes(names[k]));
        }

        [Fact]
        public void UnpackOfMissingArchiveWritesNothing()
        {
            Call("unpack", "missing.dat");

            // A missing archive must neither throw nor create anything.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        /// <summary>
        /// An entry is 1 length byte, the name, a 4-byte size and 9 zero bytes, so 14 + name
        /// length; "pad/xxx" takes 21.
        /// </summary>
        static void StoneEntry(Stream index, string name, int size)
        {
            index.WriteByte((byte)name.Length);
            index.Write(Encoding.ASCII.GetBytes(name), 0, name.Length);
            index.Write(BitConverter.GetBytes(size), 0, 4);
            index.Write(new byte[9], 0, 9);
        }

        [Fact]
        public void UnpackStoneWritesEachNamedFile()
        {
            string[] names = { "stone/a.bin", "stone/deep/b.txt" };
            byte[][] contents = { Bytes(40, 3), Bytes(5, 4) };
            using (FileStream fs = File.Create("stone.dat"))
            {
                fs.Seek(9, SeekOrigin.Begin);
                for (int k = 0; k < 2; k++)
                    StoneEntry(fs, names[k], contents[k].Length);
                // Empty files fill the index up to byte 48381: 21-byte entries, the last one taking what is left.
                while (fs.Position < 48381)
                {
                    long rest = 48381 - fs.Position;
                    // With under 42 bytes left, rest 30 gets 12 x's, a 16-char name and a 30-byte
                    // entry.
                    StoneEntry(fs, "pad/" + new string('x', rest >= 42 ? 3 : (int)rest - 18), 0);
                }
                // Contents follow back to back from byte 48389, in index order.
                fs.Seek(48389, SeekOrigin.Begin);
                for (int k = 0; k < 2; k++)
                    fs.Write(contents[k], 0, contents[k].Length);
            }

            Call("unpackStone", "stone.dat");

            for (int k = 0; k < 2; k++)
                Assert.Equal(contents[k], File.ReadAllBytes(names[k]));
        }

        [Fact]
        public void PackedFolderUnpacksToTheSameFiles()
        {
            string[] names = { "in/a.txt", "in/sub/b.txt" };
            byte[][] contents = { Bytes(21, 5), Bytes(40, 6) };
            Directory.CreateDirectory("in/sub");
            for (int k = 0; k < 2; k++)
                File.WriteAllBytes(names[k], contents[k]);

            typeof(Form1).GetField("outputPath", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, "out.dat");
            int count = (int)Call("writeIndex", "in", 0);
            Call("writeActualContent", count, "out.dat");
            // The source folder is removed so the files found afterwards can only come from
            // unpacking out.dat.
            Directory.Delete("in", true);

            byte[] archive = File.ReadAllBytes("out.dat");
            Assert.Equal(2, count);
            Assert.Equal(32, BitConverter.ToInt32(archive, 32 + 260));
            Assert.Equal(21, BitConverter.ToInt32(archive, 32 + 264));

            Call("unpack", "out.dat");

            for (int k = 0; k < 2; k++)
                Assert.Equal(contents[k], File.ReadAllBytes(names[k]));
        }
    }
}
