/*
 * Drives a small installer window through fixed steps. It finds a project id in the running
 * executable's file name or at the end of its file, fetches the project's details from a server,
 * and shows its description and then its terms of use. Once the terms are accepted, it downloads
 * the file, unpacks it if it is a zip, and adds a desktop shortcut to the largest executable it
 * finds, which it can also start. The step field and the isFinished flag decide what the single
 * Next button does, and cancelSource lets that same button stop a download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyraTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Step -1 means an error is shown, 1 the description page and 2 the terms page.
        /// </summary>
        private int step = 0;
        /// <summary>
        /// Set only after an install succeeds; from then on the Next button shuts the application
        /// down.
        /// </summary>
        private bool isFinished = false;
        /// <summary>
        /// A new source is made for each install attempt, and the Next button cancels it while it
        /// reads "Cancel".
        /// </summary>
        private CancellationTokenSource cancelSource;
        private void WindowDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are ignored.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// These placeholders stay until LoadProject fills them from the server response.
        /// </summary>
        private string downloadUrl = "NOT FOUND";
        private string projectName = "NOT FOUND";
        private string projectDesc = "NOT FOUND";
        private string projectTos = "NOT FOUND";

        public MainWindow()
        {
            InitializeComponent();

            // Loading waits until the window has loaded, so the labels exist when the error or
            // step text is written.
            Loaded += async (_, _) => await LoadProject();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }        

        private async Task LoadProject()
        {
            // A null or empty id stops the process before any network call and puts the window in
            // the close-only error state.
            string projectId = GetProjectId();
            if (string.IsNullOrEmpty(projectId))
            {
                TitleLabel.Text = "Error!";
                ContentBox.Text = "No project found.";
                NextButton.Content = "Close";
                step = -1;
                return;
            }

            try
            {
                using HttpClient client = new();
                // The SYRATO_SERVER environment variable, if set, replaces the default server base
                // address.
                string server = Environment.GetEnvironmentVariable("SYRATO_SERVER") ?? "https://projects.example";
                string url = server + "/get-project/" + projectId;
                string json = await client.GetStringAsync(url);
                // The JSON must use the lowercase keys success, project, name, desc, tos and link,
                // because property matching is case-sensitive by default.
                ProjectResponse response = System.Text.Json.JsonSerializer.Deserialize<ProjectResponse>(json);
                // A null result or a false success both lead to the error state.
                if (response?.success == true)
                {
                    projectName = response.project.name;
                    projectDesc = response.project.desc;
                    projectTos  = response.project.tos;
                    downloadUrl = response.project.link;

                    LoadStep1();
                }
                else
                {
                    TitleLabel.Text = "Error!";
                    ContentBox.Text = "Project not found.";
                    NextButton.Content = "Close";
                    step = -1;
                }
            }
            catch (Exception ex)
            {
                TitleLabel.Text = "Error!";
                ContentBox.Text = ex.Message;
                NextButton.Content = "Close";
                step = -1;
            }
        }

        public class ProjectResponse
        {
            public bool success { get; set; }
            public Project project { get; set; } = new();
        }

        public class Project
        {
            public string name { get; set; } = "";
            public string desc { get; set; } = "";
            public string tos  { get; set; } = "";
            public string link { get; set; } = "";
        }     

        /// <summary>
        /// The file name is checked first. For example, "Setup installer=id-abc123.exe" yields
        /// "abc123".
        /// </summary>
        private string GetProjectId()
        {
            try
            {
                string fileName = Path.GetFileName(Environment.ProcessPath);
                string key = "installer=id-";
                int start = fileName.IndexOf(key);
                // Everything after the key is taken, so no other text may follow the id in the
                // name.
                if (start != -1)
                    return fileName[(start + key.Length)..].Replace(".exe", "").Trim();
            }
            catch { }

            try
            {
                using FileStream fs = new FileStream(
                    Environment.ProcessPath,
                    FileMode.Open,
                    FileAccess.Read);

                // Only the last 4096 bytes are read, or the whole file when it is smaller. A
                // marker placed earlier in the file is not found.
                long start = Math.Max(0, fs.Length - 4096);
                fs.Seek(start, SeekOrigin.Begin);

                byte[] buffer = new byte[fs.Length - start];
                fs.Read(buffer);

                string content = Encoding.UTF8.GetString(buffer);
                // LastIndexOf takes the final marker, so any later copy wins. The 8 skipped
                // characters are the marker's own length.
                int index = content.LastIndexOf("[JAX_ID]");
                if (index != -1)
                    return content[(index + 8)..].Trim('\0', '\r', '\n', ' ');
            }
            catch { }

            // Null is returned when neither source holds an id, and errors in either lookup are
            // swallowed.
            return null;
        }

        private void LoadStep1()
        {
            step = 1;
            Title = projectName + " Installer";
            TitleLabel.Text = projectName;
            ContentBox.Text = projectDesc;
            // Both checkboxes stay hidden until the terms page.
            AcceptBox.Visibility = Visibility.Collapsed;
            LaunchBox.Visibility = Visibility.Collapsed;
            NextButton.Content = "Next";
        }

        private void LoadStep2()
        {
            step = 2;
            TitleLabel.Text = "Terms of Use";
            ContentBox.Text = projectTos;
            AcceptBox.Visibility = Visibility.Visible;
            LaunchBox.Visibility = Visibility.Visible;
            NextButton.Content = "Install";
        }

        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (step == -1)
            {
                Close();
                return;
            }
            // The order of these checks matters. The Cancel check has to come before step 2,
            // because step stays at 2 during an install, and a click would otherwise start a
            // second install.
            if (isFinished)
            {
                System.Windows.Application.Current.Shutdown();
                return;
            }
            if (step == 1)
            {
                LoadStep2();
                return;
            }
            if (NextButton.Content.ToString() == "Cancel")
            {
                cancelSource?.Cancel();
                return;
            }            
            if (step == 2)
            {
                if (AcceptBox.IsChecked != true)
                {
                    await ShowToast("⚠ Accept the Terms of Use!");
                    return;
                }
                // A fresh source is needed because a cancelled one stays cancelled, and the user
                // can press Install again after cancelling.
                cancelSource = new CancellationTokenSource();                
                await Install();
            }
        }

        private void UpdateProgress(int percent)
        {
            percent = Math.Clamp(percent, 0, 100);
            // The fill width is a share of the container's rendered width. For example, a
            // 400-pixel container at 25% gives 100.
            double width = ProgressContainer.ActualWidth * percent / 100.0;
            ProgressFill.Width = width;
            ProgressText.Text = $"{percent}%";
        }

        private async Task ShowToast(string text)
        {
            ToastText.Text = text;
            Toast.Visibility = Visibility.Visible;
            // The toast hides after three seconds, and callers that await it wait just as long.
            await Task.Delay(3000);
            Toast.Visibility = Visibility.Collapsed;
        }

        private async Task Install()
        {
            ProgressContainer.Visibility = Visibility.Visible;
            ProgressText.Visibility = Visibility.Visible;
            NextButton.Content = "Cancel";
            NextButton.Background = new SolidColorBrush(Color.FromRgb(150, 30, 30));            

            try
            {
                string installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".MELRIREN");
                string basePath = Path.GetFullPath(Path.Combine(installRoot, projectName));
                // A project name that resolves outside the install root, such as one with "..", is
                // rejected. An empty name is rejected too, because the base path then equals the
                // root and has no trailing separator.
                if (!IsInsideFolder(installRoot, basePath))
                    throw new InvalidOperationException("Invalid project name.");
                Directory.CreateDirectory(basePath);

                // The query string is dropped before the extension is read. For example,
                // ".../app.zip?x=1" gives ".zip", and a link with no extension is treated as a
                // zip.
                string urlPath = downloadUrl.Split('?')[0];
                string extension = Path.GetExtension(urlPath);
                if (string.IsNullOrEmpty(extension))
                    extension = ".zip";

                string filePath = Path.GetFullPath(Path.Combine(basePath, projectName + extension));
                if (!IsInsideFolder(basePath, filePath))
                    throw new InvalidOperationException("Invalid project name.");

                using HttpClient client = new();
                using (HttpResponseMessage response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancelSource.Token))
                using (Stream stream = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                using (FileStream file = new FileStream(filePath, FileMode.Create))
                {
                    // Without a Content-Length header the total is 1, so the percentage jumps past
                    // 100 and UpdateProgress clamps it. With 1,048,576 total bytes and 262,144
                    // read, it shows 25%.
                    long total = response.Content.Headers.ContentLength ?? 1;
                    long read = 0;
                    byte[] buffer = new byte[8192];
                    int bytesRead;

                    // The token is passed to the request, read and write calls, so Cancel stops
                    // the download. It cannot stop the extraction that follows.
                    while ((bytesRead = await stream.ReadAsync(buffer, cancelSource.Token)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, bytesRead), cancelSource.Token);
                        read += bytesRead;
                        int percent = (int)((double)read / total * 100);
                        UpdateProgress(percent);
                    }
                }
                if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // Existing files in the project folder are overwritten, and the archive is
                    // deleted once unpacked.
                    ZipFile.ExtractToDirectory(filePath, basePath, true);
                    File.Delete(filePath);
                }

                // The largest executable anywhere under the folder is chosen. If there is none, no
                // shortcut is made and nothing is started.
                string exe = FindExe(basePath);
                if (exe != null)
                {
                    CreateShortcut(exe, projectName);
                    if (LaunchBox.IsChecked == true)
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = exe,
                            WorkingDirectory = Path.GetDirectoryName(exe),
                            UseShellExecute = true
                        });
                }

                // isFinished is set before the toast is awaited, so Close works right away.
                isFinished = true;
                ProgressContainer.Visibility = Visibility.Collapsed;
                ProgressText.Visibility = Visibility.Collapsed;
                AcceptBox.Visibility = Visibility.Collapsed;
                LaunchBox.Visibility = Visibility.Collapsed;
                TitleLabel.Text = "Done!";
                ContentBox.Text = "'" + projectName + "' has been installed.";
                NextButton.Content = "Close";
                await ShowToast("✅ Installation complete!");
            }
            catch (OperationCanceledException)
            {
                TitleLabel.Text = "Cancelled";
                ContentBox.Text = "The installation was cancelled.";
                NextButton.Content = "Install";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                NextButton.Content = "Install";
            }
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // A trailing separator is appended so that a sibling such as "C:\a\bc" does not match
            // the folder "C:\a\b". The comparison ignores case.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private string FindExe(string folder)
        {
            // Each file is sized through a new FileInfo when sorting, and null is returned when no
            // .exe exists.
            return Directory.GetFiles(folder, "*.exe", SearchOption.AllDirectories).OrderByDescending(x => new FileInfo(x).Length).FirstOrDefault();
        }

        private void CreateShortcut(string exePath, string name)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string shortcut = Path.GetFullPath(Path.Combine(desktop, name + ".lnk"));
                // A name that would place the shortcut outside the desktop is skipped silently.
                if (!IsInsideFolder(desktop, shortcut))
                    return;
                // The shortcut is made through the WScript.Shell COM object by late binding. Any
                // failure, including a missing ProgID, is swallowed, so the install still
                // completes.
                dynamic shell = Activator.CreateInstance(
                    Type.GetTypeFromProgID("WScript.Shell"));

                var link = shell.CreateShortcut(shortcut);
                link.TargetPath = exePath;
                link.WorkingDirectory = Path.GetDirectoryName(exePath);
                // ",0" selects the first icon stored in the executable.
                link.IconLocation = exePath + ",0";
                link.Save();
            }
            catch { }
        }
    }
}
