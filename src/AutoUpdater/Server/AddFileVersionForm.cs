/*
 * The Add (添加) dialog: takes the path of a file relative to the Publish folder beside the program
 * and adds it to the version list as a new entry, built as a scan builds one for a new file.
 */
using AutoUpdater.Core;
using System;
using System.IO;
using System.Windows.Forms;
using ValbeRo;

namespace AutoUpdater.Server
{
    public class AddFileVersionForm : Form
    {
        UpdateConfiguration fileConfig;
        string Directory = AppDomain.CurrentDomain.BaseDirectory + "Publish\\";
        TextBox Txt_FilePath = new TextBox();

        /// <summary>
        /// fileUnit is null for a new entry, the only use the program makes of this dialog.
        /// </summary>
        public AddFileVersionForm(UpdateConfiguration fileConfig, FileUnit fileUnit)
        {
            this.fileConfig = fileConfig;
            Text = "添加";
            ClientSize = new System.Drawing.Size(420, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            var lbl = new Label() { Text = "文件路径", Location = new System.Drawing.Point(10, 15), AutoSize = true };
            Txt_FilePath.SetBounds(80, 12, 330, 23);
            var btnOk = new Button() { Text = "确定", Location = new System.Drawing.Point(335, 45) };
            btnOk.Click += Btn_OK_Click;
            AcceptButton = btnOk;
            Controls.AddRange(new Control[] { lbl, Txt_FilePath, btnOk });
        }

        private void Btn_OK_Click(object sender, EventArgs e)
        {
            string path = Txt_FilePath.Text;
            if (string.IsNullOrEmpty(path))
            {
                MessageBox.Show("请输入文件路径");
                return;
            }
            var fi = new FileInfo(Directory + path);
            if (!fi.Exists)
            {
                MessageBox.Show("文件不存在");
                return;
            }
            var fileUnit = new FileUnit(path, 1, (int)fi.Length, fi.LastWriteTime);
            fileUnit.MD5 = Encrypt.GetFileMD5(fi.FullName);
            fileUnit.FileOprate = FileOprate.Add;
            fileConfig.FileList.Add(fileUnit);
            fileConfig.Save();
            DialogResult = DialogResult.OK;
        }
    }
}
