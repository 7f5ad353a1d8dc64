/*
 * Tests the commands that open file and folder dialogs. Each test starts the program through Host
 * and sends the command on a pool thread, since Send blocks until the dialog closes. It finds the
 * dialog window by its title through Display and answers it with xdotool keystrokes. Only after
 * that does it read the reply.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalviNia.Tests
{
    /// <summary>
    /// The commands' file and folder dialogs, shown by the program on its main thread and answered
    /// from the keyboard.
    /// </summary>
    public class DialogTests
    {
        private static JObject WithDialog(Host host, string cmdname, object input, string window, params Action[] answer)
        {
            // Send blocks until the dialog is answered, so it runs on another thread while this
            // one drives the keyboard.
            var reply = Task.Run(() => host.Send(cmdname, input));
            // The window is matched by title and the pointer is moved onto it, so that the
            // keystrokes reach it.
            Display.WaitFor(window);
            foreach (var step in answer)
            {
                step();
            }
            // Waits up to 20 seconds for the reply once all the answer steps have run.
            Assert.True(reply.Wait(20000), "No reply after the dialog closed");
            // Every dialog reply, including a cancelled one, must carry result code 0.
            Assert.True(0 == (int)reply.Result["resultcode"], reply.Result.ToString());
            return (JObject)reply.Result["output"];
        }

        [Fact]
        public void SelectFileGivesTheChosenFiles()
        {
            // The files are 1 and 2 bytes long, so the sizes in the reply show which file was
            // picked.
            var dir = Host.TempDir();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "bb");
            using (var host = new Host())
            {
                // The filter's name shows in the dialog's file type box.
                var one = WithDialog(host, "SelectFile", new { title = "Выбор файла", startpath = dir, filenames = "", filter = "Текстовые|*.txt", multiselect = false }, "Выбор файла",
                    () => Assert.Contains("\"Текстовые\"", Display.Windows()), () => Display.Type("b.txt"), () => Display.Keys("Return"));
                // The output is keyed by file name: list gives the full path, sizes the byte
                // count, and count the number of files.
                Assert.Equal(Path.Combine(dir, "b.txt"), (string)one["list"]["b.txt"]);
                Assert.Equal(2, (int)one["sizes"]["b.txt"]);
                Assert.Equal(1, (int)one["count"]);

                var both = WithDialog(host, "SelectFile", new { title = "Выбор файлов", startpath = dir, filenames = "", filter = "Текст|*.txt", multiselect = true }, "Выбор файлов",
                    () => Display.Type("\"a.txt\" \"b.txt\""), () => Display.Keys("Return"));
                Assert.Equal(2, (int)both["count"]);
                Assert.Equal(1, (int)both["sizes"]["a.txt"]);
            }
        }

        [Fact]
        public void SelectDirAndSelectSaveFilePathGiveTheChosenPathOrNothingOnCancel()
        {
            var dir = Host.TempDir();
            using (var host = new Host())
            {
                // Return accepts the start folder as it stands.
                var folder = WithDialog(host, "SelectDir", new { title = "Папка для сохранения", startdir = dir }, "Папка для сохранения", () => Display.Keys("Return"));
                Assert.Equal(dir, (string)folder["dir"]);

                // The name given in filenames fills the name box, and Return accepts it.
                var save = WithDialog(host, "SelectSaveFilePath", new { title = "Сохранить отчёт", startpath = dir, filenames = "отчёт.txt", filter = "Текст|*.txt" }, "Сохранить отчёт", () => Display.Keys("Return"));
                Assert.Equal(Path.Combine(dir, "отчёт.txt"), (string)save["path"]);
                Assert.Equal(dir, (string)save["dir"]);
                // The path is split into folder, name without extension, and extension with its
                // dot.
                Assert.Equal("отчёт", (string)save["filename"]);
                Assert.Equal(".txt", (string)save["extension"]);

                var cancelled = WithDialog(host, "SelectDir", new { title = "Отмена", startdir = dir }, "Отмена", () => Display.Keys("Escape"));
                // Escape cancels, leaving the output empty while the result code stays 0.
                Assert.Empty(cancelled);
            }
        }

        [Fact]
        public void AFileDialogWithoutFilterOrModeIsRefused()
        {
            using (var host = new Host())
            {
                // A missing filter or multiselect value is refused with code 120, as is a save
                // dialog without a filter.
                Assert.Equal(120, (int)host.Send("SelectFile", new { title = "t", startpath = "/", filenames = "", multiselect = false })["resultcode"]);
                Assert.Equal(120, (int)host.Send("SelectFile", new { title = "t", startpath = "/", filenames = "", filter = "*.*|*.*" })["resultcode"]);
                Assert.Equal(120, (int)host.Send("SelectSaveFilePath", new { title = "t", startpath = "/", filenames = "" })["resultcode"]);
            }
        }
    }
}
