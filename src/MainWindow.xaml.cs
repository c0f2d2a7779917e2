/*
 * Downloads a multi-page text from the address typed in the window and appends each page's title
 * and extracted body to a text file, keeping every saved page in memory for export. The start
 * button prepares the output folder and runs downLoadNovel on a background task. That method loops
 * over pages with goto: it decodes each page, cuts out its body with the content patterns and
 * follows the first next-page link ending in "html". It stops when no next page is found or a page
 * repeats a saved one, and downloadFinish turns the buttons back on.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text;
using Microsoft.Win32;
using System.Text.RegularExpressions;



namespace PartialNovel
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow
    {
        HttpClient httpClient = new HttpClient();
        /// <summary>
        /// downLoadNovel clears these page fields before each page: content is the decoded HTML,
        /// title the &lt;title&gt; text and novelInfo the extracted body. charSet and webSiteDomain
        /// are cleared only when a download starts, so its first page sets them.
        /// </summary>
        private string content = string.Empty;
        private string charSet = string.Empty;
        private string novelInfo = string.Empty;
        private string webSiteDomain = string.Empty;
        private string title = string.Empty;
        /// <summary>
        /// These are removed from the extracted body in turn. No options are passed, so the
        /// patterns starting with '^' match only at the very start of the body, not at each line.
        /// </summary>
        string[] filterPatterns = {"^<div(.[^>]*)>", "<dd[^>]*>", "<script[^>]*?>.*?</script>", "<dl[^>]*>",
                                                          "&nbsp;", "<a[^>]*>", "</a>", "</div>", "^<table[^>]*>", "</table>",
                                    "^<tr[^>]*>","</tr>","^<td[^>]*>","</td>"};
        /// <summary>
        /// The patterns are tried in order. The first one whose match yields a group with more than
        /// five line-break pieces supplies the body, and Regexconfig.ini can replace this list.
        /// </summary>
        string[] contextPatterns = { "(<div\\s*id=\"content\").*</div>", "<div.*</div>", "(content).*(</div>)", "(<font).*</font>" };
        //不同小说配置正则表达式
        string[] nextPagePatterns = { "(→).*<a.*href=(\")(([^<]*[^\"])[^>])\\s*>" ,"<a.*href=(\")(([^<]*[^\"])[^>])\\s*>.*(下一)"};
        string contextNewLine = "<br\\s*/>";
        string nextPageUrl = string.Empty;
        string localDir = "";
        List<string> cacheNovel = new List<string>();
        string fileName = "";
        /// <summary>
        /// The name is fixed on first read as the local time in 14 digits plus ".txt" and then
        /// kept. A later download from the same window therefore appends to the same file unless
        /// the setter changes it.
        /// </summary>
        public string FileName
        {
            get
            {
                if (fileName.Length == 0) fileName = DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }
        public MainWindow()
        {
            InitializeComponent();
            Inputtbx.Text = FileExtension.Read();
            // With at least three entries, the first three replace the content patterns, the
            // line-break pattern and the next-page patterns. A missing file (null) or fewer
            // entries keeps the built-in defaults.
            var config = FileExtension.ReadConfig();
            if (config != null && config.Count >= 3)
            {
                contextPatterns = FileExtension.ConfigRegex(config[0]);
                contextNewLine = config[1];
                nextPagePatterns = FileExtension.ConfigRegex(config[2]);
            }
        }

        private void Novelbtn_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay off until downloadFinish or the error continuation turns them back
            // on, so nothing else can start mid-run.
            Exportbtn.IsEnabled = Novelbtn.IsEnabled = false;
            writeNovelLog("开始下载..,如果长时间没有反应,请关闭软件重试。");
            cacheNovel = new List<string>();
            charSet = webSiteDomain = string.Empty;
            localDir = Inputtbxlocal.Text.Trim();
            // An empty folder falls back to d:\. A trailing backslash is added because the path is
            // built by plain concatenation, e.g. "e:\books" becomes "e:\books\", and the file is
            // then "e:\books\" plus FileName.
            if (String.IsNullOrEmpty(localDir))
            {
                localDir = "d:\\";
            }
            else if (!localDir.EndsWith("\\"))
            {
                localDir = localDir + "\\";
            }
            if (!Directory.Exists(localDir)) Directory.CreateDirectory(localDir);
            FileExtension.Update(Inputtbx.Text);
            var url = Inputtbx.Text;
            // The download runs off the UI thread, so every UI update goes through the Dispatcher
            // in writeNovelLog and downloadFinish. An error ends it with its message and turns the
            // buttons back on.
            Task.Factory.StartNew(() => downLoadNovel(null, url)).ContinueWith(t =>
            {
                writeNovelLog("下载出错:" + t.Exception.GetBaseException().Message);
                Dispatcher.Invoke(new Action(() => Exportbtn.IsEnabled = Novelbtn.IsEnabled = true));
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// Handles one page and then goes back to nextChapter for the next page. bytes holds that
        /// page when the previous page already fetched it; null means fetch url here.
        /// </summary>
        private void downLoadNovel(byte[] bytes, string url)
        {
            nextChapter:
            this.title = string.Empty;
            nextPageUrl = string.Empty;
            content = string.Empty;
            novelInfo = string.Empty;
            try
            {
                // This local byte array hides the content field only inside the try block. After
                // the block, content means the field holding the decoded HTML again.
                var content = bytes;
                if (bytes == null)
                {
                    content = httpClient.GetByteArrayAsync(url).Result;
                }
                if (content.Length == 0) throw new HttpRequestException("页面为空:" + url);
                // Decoding with Encoding.Default first is only a way to find the meta charset, and
                // the bytes are decoded again when that charset differs. For example,
                // content="text/html; charset=gbk" gives group 2 "gbk". A charset with no closing
                // quote does not match, and the default decoding stays.
                this.content = Encoding.Default.GetString(content, 0, content.Length);
                var ma = Regex.Match(this.content, @"<meta([^<]*)charset=""?([^<""]*)""", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                var charset = ma.Groups[2].Value;
                // The charset found on the first page is kept for the whole download, so later
                // pages are decoded the same way even if they declare another charset.
                if (charSet == null || charSet == "") charSet = charset;
                if (charSet != null && charSet != "" && Encoding.GetEncoding(charSet) != Encoding.Default)
                    this.content = Encoding.GetEncoding(charSet).GetString(content, 0, content.Length);
            }
            catch (Exception) when (this.content.Length > 0)
            {
                /* An unknown charset keeps the default decoding; a page that was not read ends the download */
            }
            if (webSiteDomain.Length == 0)
            {
                var domain = Regex.Match(url, @"(http).*(/)", RegexOptions.IgnoreCase);
                webSiteDomain = domain.Groups[0].Value;
            }
            var title = Regex.Match(this.content, @"(<title>)([^>]*)(</title>)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            this.title = title.Groups[2].Value;
            this.content = this.content.Replace("'", @"""");
            // Without RegexOptions.Singleline, '.' does not cross a line break. Removing CRLF lets
            // '.*' span the whole page, though bare '\n' breaks stay.
            content = content.Replace("\r\n", "");
            // A pattern is tried only while no body has been found. Every group of every match,
            // group 0 included, is split on the line-break pattern, and more than five pieces (at
            // least five breaks) marks the body. The break leaves only the group loop, so a later
            // qualifying match of the same pattern replaces the body.
            for (var i = 0; i < contextPatterns.Length; i++)
            {
                var item = contextPatterns[i];
                if (novelInfo.Length == 0)
                {
                    var contexts = Regex.Matches(content, item, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    for (var f = 0; f < contexts.Count; f++)
                    {
                        foreach (Group gp in contexts[f].Groups)
                        {
                            var arrText = Regex.Split(gp.Value, contextNewLine, RegexOptions.IgnoreCase);
                            if (arrText.Length > 5)
                            {
                                novelInfo = gp.Value;
                                foreach (var pattern in filterPatterns)
                                    novelInfo = Regex.Replace(novelInfo, pattern, p => null);
                                novelInfo = Regex.Replace(novelInfo, contextNewLine, p => "\r\n");
                                break;
                            }
                        }

                    }
                }
                else
                {
                    break;
                }
            }
            // From here on, bytes is non-null only if the loop below fetched the next page. The
            // next pass then uses those bytes instead of fetching again.
            bytes = null;
            // Next-page patterns are tried in order until one gives a URL. Only URLs ending in
            // "html" are accepted. The page is fetched here so the next pass receives its
            // bytes.
            Exception nextPageError = null;
            for (var i = 0; i < nextPagePatterns.Length; i++)
            {
                if (nextPageUrl.Length == 0)
                {
                    var nextPage = Regex.Match(content, nextPagePatterns[i], RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (nextPage.Groups.Count > 0)
                    {
                        // Every group is tried in order. Take →<a href="2.html"> under the first
                        // pattern: group 0 ends in '>' and fails, and group 1 "→" fails. Group 2,
                        // a lone quote, trims to the bare base and fails. Group 3, 2.html", loses
                        // its quote and gives the base plus "2.html", which is then fetched.
                        foreach (Group gp in nextPage.Groups)
                        {
                            // A link that starts with '/' is joined to the site's root, not to its folder.
                            var linkBase = gp.Value.StartsWith("/") ? new Uri(url).GetLeftPart(UriPartial.Authority) : webSiteDomain;
                            if (!gp.Value.EndsWith("\""))
                            {
                                nextPageUrl = linkBase + gp.Value;
                            }
                            else
                                nextPageUrl = linkBase + gp.Value.Substring(0, gp.Value.Length - 1);
                            if (nextPageUrl.EndsWith("html"))
                            {
                                try
                                {
                                    bytes = httpClient.GetByteArrayAsync(nextPageUrl).Result;
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // A failed fetch is remembered and the search goes on. The
                                    // error is thrown only if no later link works.
                                    nextPageError = ex;
                                    nextPageUrl = string.Empty;
                                }
                            }
                            else
                                nextPageUrl = string.Empty;
                        }
                    }
                }
                else
                {
                    break;
                }
            }
            // A page whose title plus body equals one already saved ends the download, so links
            // leading back to a saved page do not loop forever.
            var isRepeat = false;
            cacheNovel.ForEach(
                p =>
                {
                    if (p == this.title + novelInfo)
                    {
                        isRepeat = true;
                    }
                });
            if (!isRepeat)
            {
                if (this.title.Length > 0)
                {
                    writeNovelLog("正在下载章节:" + this.title);
                }
                writeNovelLog("章节长度:" + novelInfo.Length);
                cacheNovel.Add(this.title + novelInfo);
                //写入小说
                using (var fs = new FileStream(localDir + FileName, FileMode.Append))
                {

                    // Each page is written as soon as it is processed, and FileMode.Append creates
                    // the file on the first page. Pages saved so far stay on disk if a later page
                    // fails.
                    using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
                    {
                        sw.WriteLine(this.title + novelInfo);

                    }
                }
                //下一页存在,继续下载
                if (nextPageUrl.Length > 0)
                {
                    writeNovelLog("下一页:" + nextPageUrl);
                    url = nextPageUrl;
                    // Jumping back instead of recursing keeps one stack frame for any number of
                    // pages. bytes already holds the next page.
                    goto nextChapter;
                }
                else
                {
                    // A next page that was found but could not be fetched ends the download with its error.
                    if (nextPageError != null) throw nextPageError;
                    downloadFinish();
                }
            }
            else
            {
                writeNovelLog("存在重复的章节,章节名称:" + this.title + " 地址:" + url);
                downloadFinish();
            }

        }

        private void downloadFinish()
        {
            writeNovelLog("小说下载完成,请执行导出操作..");
            Dispatcher.Invoke(new Action(() =>
            {

                Exportbtn.IsEnabled = Novelbtn.IsEnabled = true;

            }));
        }

        private string getAnalyse(string express, string context)
        {
            var expressIndex = express.IndexOf(".*");
            if (expressIndex > 0)
            {

                var arrexpressRes = express.Split('.', '*').Where(q => q.Length > 0).Select(q => new
                {
                    txt = q.Replace("(", "").Replace(")", "")
                }).ToArray();
                if (context.Length > 0)
                {
                    var sIndex = context.IndexOf(arrexpressRes[0].txt);
                    var eIndex = context.LastIndexOf(arrexpressRes[1].txt);
                    if (sIndex != -1 && eIndex != -1)
                        return context.Substring(sIndex, eIndex - sIndex);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the in-memory pages of the last download to the chosen file, replacing its
        /// content. Cancelling writes nothing, and the start button is re-enabled either way.
        /// </summary>
        private void exportNovel()
        {
            var saveFile = new SaveFileDialog()
            {
                DefaultExt = "txt",
                AddExtension = true,
                Filter = @"*.txt|*.txt",
                OverwritePrompt = true,
                CheckPathExists = true,
                Title = "导出小说"
            };
            var res = saveFile.ShowDialog();
            if (res == true)
            {
                //最终存储小说
                writeNovelLog("准备导出小说..");
                using (var fs = new FileStream(saveFile.FileName, FileMode.Create))
                {
                    using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
                    {
                        foreach (var item in cacheNovel)
                        {
                            sw.WriteLine(item);
                        }
                    }
                }
                writeNovelLog("小说导出成功.小说路径:" + saveFile.FileName);
            }
            Novelbtn.IsEnabled = true;
        }
        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the download thread waits until the line is shown.
        /// </summary>
        private void writeNovelLog(string log)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                Contextrtbx.AppendText(log + "\r\n");
                Contextrtbx.ScrollToEnd();
            }));
        }


        private void Exportbtn_Click(object sender, RoutedEventArgs e)
        {
            exportNovel();
        }

        private void x_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void ___Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
    }
}
