using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Hidden
{
    public class Form1 : Form
    {
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.FolderBrowserDialog fBrowser;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private Button btnChangeL;
        private Button btnChangeC;
        private Button btnExtrStone;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.fBrowser = new System.Windows.Forms.FolderBrowserDialog();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.btnChangeL = new System.Windows.Forms.Button();
            this.btnChangeC = new System.Windows.Forms.Button();
            this.btnExtrStone = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(9, 0);
            this.button1.Margin = new System.Windows.Forms.Padding(2);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(61, 36);
            this.button1.TabIndex = 0;
            this.button1.Text = "解压";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(85, 0);
            this.button2.Margin = new System.Windows.Forms.Padding(2);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(59, 36);
            this.button2.TabIndex = 1;
            this.button2.Text = "压缩";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Visible = false;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // btnChangeL
            // 
            this.btnChangeL.Location = new System.Drawing.Point(6, 41);
            this.btnChangeL.Name = "btnChangeL";
            this.btnChangeL.Size = new System.Drawing.Size(138, 23);
            this.btnChangeL.TabIndex = 2;
            this.btnChangeL.Text = "英文";
            this.btnChangeL.UseVisualStyleBackColor = true;
            this.btnChangeL.Visible = false;
            this.btnChangeL.Click += new System.EventHandler(this.btnChangeL_Click);
            // 
            // btnChangeC
            // 
            this.btnChangeC.Location = new System.Drawing.Point(6, 73);
            this.btnChangeC.Name = "btnChangeC";
            this.btnChangeC.Size = new System.Drawing.Size(138, 22);
            this.btnChangeC.TabIndex = 3;
            this.btnChangeC.Text = "中文";
            this.btnChangeC.UseVisualStyleBackColor = true;
            this.btnChangeC.Visible = false;
            this.btnChangeC.Click += new System.EventHandler(this.btnChangeC_Click);
            // 
            // btnExtrStone
            // 
            this.btnExtrStone.Location = new System.Drawing.Point(11, 116);
            this.btnExtrStone.Name = "btnExtrStone";
            this.btnExtrStone.Size = new System.Drawing.Size(58, 24);
            this.btnExtrStone.TabIndex = 4;
            this.btnExtrStone.Text = "解压";
            this.btnExtrStone.UseVisualStyleBackColor = true;
            this.btnExtrStone.Visible = false;
            this.btnExtrStone.Click += new System.EventHandler(this.btnExtrStone_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(152, 204);
            this.Controls.Add(this.btnExtrStone);
            this.Controls.Add(this.btnChangeC);
            this.Controls.Add(this.btnChangeL);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);

        }

        #endregion

        private System.ComponentModel.IContainer components = null;
        private string outputPath = "scenes.dat";

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Turns a fixed-size name field into a string, one byte per character, stopping at the
        /// first zero byte or at the end of the array.
        /// </summary>
        string processtxtName(byte[] info)
        {
            string returnValue = "";
            for (int i = 0; i < info.Length; i++)
            {
                if (info[i] == 0)
                    break;
                returnValue += Convert.ToChar(info[i]);
            }
            return returnValue;
        }
        /// <summary>
        /// Extracts every entry of an index archive to the path stored in its name. Entries are 288
        /// bytes from offset 32; the name is at entry start and three little-endian ints (data
        /// offset, padded size, real size) are at entry start + 256.
        /// </summary>
        void unpack(string path)
        {
            int count = 0;
            // Upper bound used only until the first entry is read; after that the first entry's
            // data offset marks where the index ends.
            long offset = 55555555;
            if (File.Exists(path))
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    while (32 + count * 288 < offset)
                    {
                        byte[] filename = new byte[96];
                        fs.Seek(32 + (count * 288), SeekOrigin.Begin);
                        fs.Read(filename, 0, 96);


                        // Same as entry start + 256, the field block.
                        fs.Seek(256 + (count * 288) + 32, SeekOrigin.Begin);

                        byte[] tmp = new byte[4];
                        fs.Read(tmp, 0, 4);
                        long offsetfile = BitConverter.ToInt32(tmp, 0);
                        fs.Read(tmp, 0, 4);
                        long size = BitConverter.ToInt32(tmp, 0);
                        fs.Read(tmp, 0, 4);
                        long realsize = BitConverter.ToInt32(tmp, 0);

                        string name = processtxtName(filename);
                        fs.Seek(offsetfile, SeekOrigin.Begin);
                        // Entry 0's data follows the index directly, so the loop stops when the
                        // next entry start reaches it.
                        if (count == 0)
                            offset = offsetfile;

                        if (!Directory.Exists(Path.GetDirectoryName(name)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(name));
                        }

                        BinaryWriter r = new BinaryWriter(File.Open(name, FileMode.Create));
                        // Copies only the real size; any padding up to the 16-byte size is
                        // skipped.
                        for (int i = 0; i < realsize; i++)
                        {
                            byte[] buf = new byte[1];
                            fs.Read(buf, 0, 1);

                            r.Write(buf);

                        }
                        r.Close();
                        count++;

                    }
                }
            }
        }

        /// <summary>
        /// Rounds up to a multiple of 16, e.g. 100 -&gt; 112, 96 -&gt; 96.
        /// </summary>
        long closest16(long pos)
        {
            for (long i = 0; i < 16; i++)
            {
                if ((pos + i) % 16 == 0)
                    return pos + i;
            }
            return -1;
        }

        /// <summary>
        /// Little-endian encoding, e.g. 0x12345678 -&gt; 78 56 34 12.
        /// </summary>
        byte[] INT2LE(int data)
        {
            byte[] b = new byte[4];
            b[0] = (byte)data;
            b[1] = (byte)(((uint)data >> 8) & 0xFF);
            b[2] = (byte)(((uint)data >> 16) & 0xFF);
            b[3] = (byte)(((uint)data >> 24) & 0xFF);
            return b;
        }
        /// <summary>
        /// Writes index entries for this folder's files, then recurses into subfolders depth-first.
        /// Returns the next free entry index, so the recursive calls number entries consecutively.
        /// </summary>
        int writeIndex(string dir, int startFile)
        {
            string[] files = Directory.GetFiles(dir);

            // OpenOrCreate keeps entries written by earlier calls; the caller deletes any old
            // output first.
            using (FileStream fs = new FileStream(outputPath, FileMode.OpenOrCreate, FileAccess.Write))
            {
                long offset = 32 + (startFile * 288);
                long fieldsOffset = offset + 256;
                fs.WriteByte(0x98);
                fs.WriteByte(0x0D);
                for (int i = 0; i < files.Length; i++)
                {
                    fs.Seek(offset, SeekOrigin.Begin);
                    fs.Write(Encoding.UTF8.GetBytes(files[i]), 0, files[i].Length);
                    // The data offset at +0 is left for writeActualContent; this writes the padded
                    // size at +4 and the real size at +8.
                    fs.Seek(fieldsOffset + 4, SeekOrigin.Begin);
                    FileInfo fi = new FileInfo(files[i]);
                    byte[] tmp = INT2LE(Convert.ToInt32(closest16(fi.Length)));
                    fs.Write(tmp, 0, 4);
                    fs.Seek(fieldsOffset + 8, SeekOrigin.Begin);
                    tmp = INT2LE(Convert.ToInt32(fi.Length));
                    fs.Write(tmp, 0, 4);
                    offset += 288;
                    fieldsOffset += 288;
                    startFile++;
                }

            }

            string[] dirs = Directory.GetDirectories(dir);
            foreach (string subDir in dirs)
            {
                startFile = writeIndex(subDir, startFile);

            }
            return startFile;

        }

        private void button1_Click(object sender, EventArgs e)
        {
            openFileDialog1.ShowDialog();
            string inputPath = openFileDialog1.FileName;
            if (File.Exists(inputPath))
                unpack(inputPath);
            MessageBox.Show("Unpacking to C:\\Projects");
        }

        /// <summary>
        /// Appends each indexed file's bytes after the index and fills in its offset field. Must
        /// run after writeIndex, because it reads names back from the index.
        /// </summary>
        void writeActualContent(int count, string path)
        {
            // A multiple of 16 (32 and 288 both are), so with padded advances every data offset
            // stays 16-aligned.
            int startOffset = 32 + count * 288;
            int k = 0;
            using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                while (k < count)
                {
                    byte[] filename = new byte[96];
                    fs.Seek(32 + (k * 288), SeekOrigin.Begin);
                    fs.Read(filename, 0, 96);
                    string name = processtxtName(filename);
                    BinaryReader r = new BinaryReader(File.Open(name, FileMode.Open));
                    byte[] tmp = r.ReadBytes(Convert.ToInt32(r.BaseStream.Length));
                    fs.Seek(startOffset, SeekOrigin.Begin);
                    fs.Write(tmp, 0, tmp.Length);

                    r.Close();
                    // 288 * (k + 1) equals 32 + k * 288 + 256, the offset field of entry k.
                    fs.Seek(288 * (k + 1), SeekOrigin.Begin);
                    fs.Write(INT2LE(startOffset), 0, 4);


                    FileInfo fi = new FileInfo(name);
                    startOffset += Convert.ToInt32(closest16(fi.Length));
                    k++;
                }
            }
        }
        private void button2_Click(object sender, EventArgs e)
        {
            fBrowser.ShowDialog();
            string dirPath;
            try
            {
                dirPath = fBrowser.SelectedPath;
            }
            catch
            {
                dirPath = @"C:\Projects\DrasaVan\ForbiddenCity\Run\text";
            }
            MessageBox.Show("Packing contents in " + dirPath+"\nPlease select destination file");
            saveFileDialog1.ShowDialog();
            outputPath = saveFileDialog1.FileName;
            // Removing the old file stops stale bytes from a longer earlier archive from
            // remaining.
            if (File.Exists(outputPath))
                File.Delete(outputPath);


            int count = writeIndex(dirPath, 0);
            writeActualContent(count, outputPath);
            MessageBox.Show(count.ToString());
        }

        private void btnChangeL_Click(object sender, EventArgs e)
        {
            openFileDialog1.ShowDialog();
            string inputPath = openFileDialog1.FileName;
            if (File.Exists(inputPath))
                unpack(inputPath);
        }

        private void btnChangeC_Click(object sender, EventArgs e)
        {
            openFileDialog1.ShowDialog();
            string inputPath = openFileDialog1.FileName;
            if (File.Exists(inputPath))
                unpack(inputPath);
        }

        /// <summary>
        /// Reads a different layout: a length byte, that many name bytes and a little-endian size,
        /// with the next entry 9 bytes after the size. Data blobs are stored back to back, in entry
        /// order.
        /// </summary>
        void unpackStone(string path)
        {
            long offset = 48381;
            long entryOffset = 9;
            long offsetlast = 48389;
            if (File.Exists(path))
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    while (entryOffset < offset)
                    {
                        fs.Seek(entryOffset, SeekOrigin.Begin);
                        int idlen = fs.ReadByte();
                        byte[] filename = new byte[idlen];
                        fs.Read(filename, 0, idlen);
                        entryOffset += idlen;
                        string name = processtxtName(filename);
                        byte[] tmp = new byte[4];
                        fs.Read(tmp, 0, 4);
                        // Little-endian, e.g. bytes 10 27 00 00 -> 10000.
                        int size = tmp[0] + (tmp[1] << 8) + (tmp[2] << 16) + (tmp[3] << 24);
                        // Replaces the earlier idlen advance; the next entry position is taken
                        // from the stream.
                        entryOffset = fs.Position + 9;
                        fs.Seek(offsetlast, SeekOrigin.Begin);
                        if (!Directory.Exists(Path.GetDirectoryName(name)))
                            Directory.CreateDirectory(Path.GetDirectoryName(name));
                        BinaryWriter r = new BinaryWriter(File.Open(name, FileMode.Create));
                        byte[] buf = new byte[size];
                        fs.Read(buf, 0, size);
                        r.Write(buf);

                        r.Close();
                        offsetlast += size;
                    }
                }
            }
        }
		private void btnExtrStone_Click(object sender, EventArgs e)
        {
            openFileDialog1.ShowDialog();
            string inputPath = openFileDialog1.FileName;
            if (File.Exists(inputPath))
                unpackStone(inputPath);
        }
    }
}
