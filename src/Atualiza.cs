/*
 * Keeps a game folder in step with a server-side manifest, then prepares and launches the game.
 * Rodar fetches the manifest over HTTP with Basic auth and checks every listed file by size and
 * SHA-256. A JSON cache keyed by size and write time lets unchanged files skip rehashing. Missing
 * or differing files are downloaded by four threads, files listed for removal are deleted, and
 * then texture hard links and the ReShade dll and preset are adjusted. Options and the hash cache
 * live as JSON files inside the game folder, and AbrirJogo writes a temporary Server.ini before
 * starting Hero.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenreVo
{
    /// <summary>
    /// Deserialized by JavaScriptSerializer, so field names must match the JSON keys; each Arquivo
    /// uses p as a '/'-separated relative path, t as size, h as lowercase hex SHA-256, g as group
    /// and c as an existence-only flag.
    /// </summary>
    class Manifesto
    {
        public string versao;
        public List<Arquivo> arquivos;
        public List<string> remover;
    }

    class Atualizador
    {
        /// <summary>
        /// Number of worker threads Rodar starts for downloads.
        /// </summary>
        const int Paralelos = 4;
        readonly string pasta;

        /// <summary>
        /// Every relative path from the manifest, cache and options is combined with this game
        /// folder.
        /// </summary>
        public Atualizador(string p) { pasta = p; }
        /// <summary>
        /// Receives a message and a fraction from 0 to 1; during downloads it is raised from worker
        /// threads while holding the shared lock.
        /// </summary>
        public event Action<string, double> Progresso;
        void Mostrar(string t, double p) { if (Progresso != null) Progresso(t, p); }

        /// <summary>arquivos de configuracao pessoais do jogador</summary>
        static readonly HashSet<string> Pessoal = new HashSet<string>
        { "tdh_launcher.ini", "reshade.ini", "reshadepreset.ini", "inithotkey.ini", "cameradata.ini",
          "hero_usa.ini", "launcher.ini" };

        /// <summary>
        /// Maps each relative path to a two-element array of "size|ticks" signature and hash.
        /// </summary>
        string CacheArq { get { return Path.Combine(pasta, ".hp_cache.json"); } }
        /// <summary>
        /// Set by LimparCache and reset at the start of Rodar.
        /// </summary>
        public bool CacheLimpo;

        // options
        string OpcoesArq { get { return Path.Combine(pasta, "fenrevo_opcoes.json"); } }
        /// <summary>
        /// Rereads the whole file on each call; a missing or malformed file yields an empty
        /// dictionary, so every option falls back to its default.
        /// </summary>
        Dictionary<string, object> Opcoes()
        {
            try
            {
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(OpcoesArq)) ?? new Dictionary<string, object>();
            }
            catch { return new Dictionary<string, object>(); }
        }
        /// <summary>
        /// An absent key returns padrao; a present value goes through Convert.ToBoolean.
        /// </summary>
        public bool LerOpcao(string k, bool padrao) { object v; return Opcoes().TryGetValue(k, out v) ? Convert.ToBoolean(v) : padrao; }
        /// <summary>
        /// An absent key or a value that does not convert gives 0, so a preset_versao never saved
        /// reads as 0, below ReShade.VersaoPreset.
        /// </summary>
        public int LerNumero(string k) { try { object v; return Opcoes().TryGetValue(k, out v) ? Convert.ToInt32(v) : 0; } catch { return 0; } }
        /// <summary>
        /// Read-modify-write of the whole options file; write errors propagate to the caller.
        /// </summary>
        public void SalvarOpcao(string k, object v) { var o = Opcoes(); o[k] = v; File.WriteAllText(OpcoesArq, new JavaScriptSerializer().Serialize(o)); }
        /// <summary>
        /// HD textures default to on when no option is stored.
        /// </summary>
        public bool LerHD() { return LerOpcao("texturas_hd", true); }

        /// <summary>
        /// Without the cache file the next Rodar hashes every file again.
        /// </summary>
        public void LimparCache()
        {
            try { File.Delete(CacheArq); } catch { }
            CacheLimpo = true;
        }

        /// <summary>pastas sempre conferidas por hash completo (alem de exe, dll e ini da raiz)</summary>
        static readonly string[] SempreConferir = { "data/", "ui/" };
        /// <summary>
        /// Critical files always get a full hash, ignoring the cache; "Hero.exe" and "data/x.bin"
        /// qualify, "sub/a.ini" does not because it has a '/'.
        /// </summary>
        static bool Critico(string rel)
        {
            string r = rel.ToLowerInvariant();
            if (r.EndsWith(".exe") || r.EndsWith(".dll")) return true;
            if (r.EndsWith(".ini") && r.IndexOf('/') < 0) return true; // ini na raiz
            foreach (string p in SempreConferir) if (r.StartsWith(p)) return true;
            return false;
        }

        /// <summary>pastas de backup, dados do usuario e logs, imagens na raiz, arquivos do proprio launcher e lixo de atualizacao</summary>
        static bool Ignorar(string rel)
        {
            // Paths matched here are neither checked nor removed; the comparison is lowercase with
            // '/' separators.
            string r = rel.ToLowerInvariant();
            foreach (string ing in new[] { "_merge_backup/", "userdata/", "logs/", "log/", "screenshot/", "screenshots/", "data/wv_udf/", "xigncode/xigncode.log" })
                if (r.StartsWith(ing)) return true;
            // With no '/', LastIndexOf gives -1, so nome is the whole path.
            string nome = r.Substring(r.LastIndexOf('/') + 1);
            // imagens na raiz nao contam na conferencia
            if (r.IndexOf('/') < 0 && (r.EndsWith(".png") || r.EndsWith(".jpg") || r.EndsWith(".bmp"))) return true;
            switch (nome)
            {
                case "server.ini": case "server2.ini": case "launcher.json": case ".launcher_cache.json": case ".hp_cache.json":
                case "desktop.ini": case "thumbs.db": case "_merge_log.tsv": case "reshade.log":
                case "fenrevo-launcher.exe": case "fenrevo.exe": case "fenrevo-launcher.log": case "fenrevo_opcoes.json": return true;
            }
            int i = nome.LastIndexOf(".log");
            // Matches names ending in ".log" plus optional digits: "hero.log3" leaves "3", trimmed
            // to empty, so it is ignored; "x.login" leaves "in" and is kept.
            if (i >= 0 && nome.Substring(i + 4).Trim(new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' }) == "") return true;
            return r.EndsWith(".tmp") || r.EndsWith(".novo") || r.EndsWith(".dmp") || r.EndsWith(".baixando");
        }

        /// <summary>
        /// Rejects rooted paths, anything with a colon and any ".." segment under either separator,
        /// so a manifest path cannot point outside the game folder.
        /// </summary>
        static bool SobePasta(string rel)
        {
            if (Path.IsPathRooted(rel) || rel.Contains(":")) return true;
            foreach (string seg in rel.Split(new[] { '/', '\\' })) if (seg == "..") return true;
            return false;
        }

        /// <summary>
        /// Every request carries the Cfg Basic credentials and accepts GZip, with a 30 s response
        /// timeout and a 60 s read/write timeout.
        /// </summary>
        HttpWebRequest Pedido(string url)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 30000; r.ReadWriteTimeout = 60000; r.UserAgent = "FenreVoLauncher/1.0";
            r.AutomaticDecompression = DecompressionMethods.GZip;
            r.Headers[HttpRequestHeader.Authorization] =
                "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Cfg.Usuario + ":" + Cfg.Senha));
            return r;
        }

        /// <summary>
        /// Percent-encodes the UTF-8 bytes of each segment except the unreserved set and keeps '/'
        /// between segments: "a b/ç.dds" becomes "a%20b/%C3%A7.dds".
        /// </summary>
        static string Escapar(string rel)
        {
            var sb = new StringBuilder();
            foreach (string seg in rel.Split('/'))
            {
                if (sb.Length > 0) sb.Append('/');
                foreach (byte b in Encoding.UTF8.GetBytes(seg))
                {
                    if (b < 128 && "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_.~".IndexOf((char)b) >= 0)
                        sb.Append((char)b);
                    else sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces 64 lowercase hex digits with no dashes, the same form as the manifest's h.
        /// </summary>
        static string Sha(string arq)
        {
            using (var fs = File.OpenRead(arq))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Order matters: ReShade.Preparar runs before verification, downloads finish before
        /// removal, and textures are linked only after their sources are current. Any failure
        /// throws to the caller.
        /// </summary>
        public void Rodar()
        {
            CacheLimpo = false;
            if (Instalador.Precisa(pasta))
                throw new Exception("coloque o launcher na pasta do jogo (onde fica o Hero.exe)");

            Manifesto m;
            Mostrar("Baixando a lista de arquivos...", 0);
            using (var resp = Pedido(Cfg.Url + "manifesto.json").GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream()))
                m = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Manifesto>(sr.ReadToEnd());

            bool hd = LerHD();
            bool usarReShade = LerOpcao("reshade", true);
            // Restoring a previously disabled d3d9.dll first lets it be hashed instead of
            // downloaded again.
            ReShade.Preparar(pasta, usarReShade);
            // cache de sha256 por (tamanho+data): so rehasha arquivo que mudou de verdade
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, string[]> cache;
            // An unreadable cache just means every file is hashed.
            try { cache = js.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(CacheArq)) ?? new Dictionary<string, string[]>(); }
            catch { cache = new Dictionary<string, string[]>(); }
            var faltam = new List<Arquivo>();
            long total = 0;
            {
                int n = 0;
                foreach (var a in m.arquivos)
                {
                    // Progress every 500 files; verification covers 0 to 0.5 of the bar.
                    n++; if (n % 500 == 0) Mostrar("Verificando arquivos... " + n + " de " + m.arquivos.Count, 0.5 * n / m.arquivos.Count);
                    if (Ignorar(a.p) || SobePasta(a.p)) continue;
                    if (a.g == "hd" && !hd) continue;
                    if (!usarReShade && ReShade.EDll(a.p)) continue; // ReShade desligado
                    string arq = Path.Combine(pasta, a.p.Replace('/', Path.DirectorySeparatorChar));
                    var info = new FileInfo(arq);
                    // A missing file adds its full manifest size to the download total.
                    if (!info.Exists) { faltam.Add(a); total += a.t; continue; }
                    // arquivos marcados com "c" e os pessoais do jogador: basta existirem
                    if (a.c || Pessoal.Contains(a.p.ToLowerInvariant())) continue;
                    // A size mismatch queues the file without spending time on a hash.
                    if (info.Length != a.t) { faltam.Add(a); total += a.t; continue; }
                    string assin = info.Length + "|" + info.LastWriteTimeUtc.Ticks;
                    string[] ca;
                    // The cached hash is reused only for non-critical files whose size and UTC
                    // write ticks both match the stored signature.
                    string h = !Critico(a.p) && cache.TryGetValue(a.p, out ca) && ca.Length == 2 && ca[0] == assin
                        ? ca[1] : Sha(arq);
                    // Recorded even when the hash differs; a successful download overwrites this
                    // entry.
                    cache[a.p] = new[] { assin, h };
                    if (h != a.h) { faltam.Add(a); total += a.t; }
                }
                // Saved before downloading so the hashing work survives a failed download.
                File.WriteAllText(CacheArq, js.Serialize(cache));
            }

            // espaco livre no disco (margem de 500 MB)
            try
            {
                // Example: 2 GB to download needs 2.5 GB free. ArgumentException from an unusable
                // root skips the check, while the space exception itself is not caught here.
                long livre = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(pasta))).AvailableFreeSpace;
                if (total > 0 && livre < total + 500000000)
                    throw new Exception("espaco livre insuficiente: precisa de " + (((total + 500000000) / 1e9).ToString("0.0")) +
                        " GB, ha " + (livre / 1e9).ToString("0.0") + " GB no disco");
            }
            catch (ArgumentException) { }

            // proximo starts at -1 so the first Interlocked.Increment hands out index 0; erro
            // keeps only the first failure.
            long feito = 0; int prontos = 0, proximo = -1; Exception erro = null;
            object trava = new object();
            ThreadStart trabalhador = delegate
            {
                while (true)
                {
                    // Each index is claimed exactly once across threads; a thread past the end
                    // exits.
                    int i = Interlocked.Increment(ref proximo);
                    if (i >= faltam.Count) return;
                    // After any failure, threads stop taking new files, but downloads already
                    // running finish.
                    lock (trava) { if (erro != null) return; }
                    var a = faltam[i];
                    try { Baixar(a); }
                    catch (Exception e) { lock (trava) { if (erro == null) erro = e; } return; }
                    var info = new FileInfo(Path.Combine(pasta, a.p.Replace('/', Path.DirectorySeparatorChar)));
                    lock (trava)
                    {
                        // The stored hash is the manifest one, already verified in BaixarUmaVez,
                        // so the next run skips rehashing non-critical files.
                        cache[a.p] = new[] { info.Length + "|" + info.LastWriteTimeUtc.Ticks, a.h };
                        feito += a.t; prontos++;
                        // Saving every 200 files keeps progress if the process dies mid-update;
                        // save errors are ignored.
                        if (prontos % 200 == 0) { try { File.WriteAllText(CacheArq, js.Serialize(cache)); } catch { } }
                        // Downloads move the bar from 0.5 to 0.95 by bytes; when total is 0 it
                        // shows 0.95.
                        Mostrar("Baixando atualizacao: " + prontos + " de " + faltam.Count + " (" + (feito / 1e6).ToString("0.0") + " de " + (total / 1e6).ToString("0.0") + " MB)", 0.5 + 0.45 * (total > 0 ? (double)feito / total : 1));
                    }
                }
            };
            var ts = new List<Thread>();
            for (int i = 0; i < Paralelos; i++) { var t = new Thread(trabalhador); t.IsBackground = true; ts.Add(t); t.Start(); }
            // All threads are joined and the cache saved before the first error is rethrown.
            foreach (var t in ts) t.Join();
            File.WriteAllText(CacheArq, js.Serialize(cache));
            if (erro != null) throw erro;

            // remove os arquivos antigos listados no manifesto
            if (m.remover != null)
            {
                // A path still present in arquivos is never deleted, compared without case.
                var atuais = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in m.arquivos) atuais.Add(a.p);
                foreach (string rel in m.remover)
                {
                    if (string.IsNullOrEmpty(rel) || SobePasta(rel) || Path.IsPathRooted(rel) || Ignorar(rel) || atuais.Contains(rel)) continue;
                    string caminho = Path.Combine(pasta, rel.Replace('/', Path.DirectorySeparatorChar));
                    // Read-only is cleared so Delete does not fail; any failure leaves the file
                    // and moves on.
                    try { if (File.Exists(caminho)) { File.SetAttributes(caminho, FileAttributes.Normal); File.Delete(caminho); cache.Remove(rel); } } catch { }
                }
                File.WriteAllText(CacheArq, js.Serialize(cache));
            }

            Mostrar("Ajustando texturas...", 0.97);
            Texturas.Aplicar(pasta, hd);
            ReShade.Aplicar(pasta, usarReShade);
            // The preset is applied once per VersaoPreset; the version is saved only on success,
            // so a failed attempt retries next run.
            if (LerNumero("preset_versao") < ReShade.VersaoPreset && ReShade.UsarPresetNovo(pasta))
                SalvarOpcao("preset_versao", ReShade.VersaoPreset);
            Mostrar("Pronto para jogar! (versao " + m.versao + ")", 1.0);
        }

        /// <summary>
        /// Three attempts with waits of 1, 2 and 3 seconds after each failure, then one exception
        /// naming the path and the last message.
        /// </summary>
        void Baixar(Arquivo a)
        {
            Exception ultimo = null;
            for (int t = 1; t <= 3; t++)
            {
                try { BaixarUmaVez(a); return; }
                catch (Exception e) { ultimo = e; Thread.Sleep(1000 * t); }
            }
            throw new Exception(a.p + ": " + ultimo.Message);
        }

        void BaixarUmaVez(Arquivo a)
        {
            // Parent folders are created so new subfolders in the manifest work.
            string arq = Path.Combine(pasta, a.p.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(arq));
            // The .baixando suffix is in Ignorar and skipped by Texturas, so partial files are
            // never checked or linked.
            string tmp = arq + ".baixando";
            using (var resp = Pedido(Cfg.Url + "arquivos/" + Escapar(a.p)).GetResponse())
            using (var src = resp.GetResponseStream())
            using (var dst = File.Create(tmp))
                src.CopyTo(dst);
            var info = new FileInfo(tmp);
            // The file replaces the old one only after its size and SHA-256 match the manifest;
            // otherwise the temp file is deleted.
            if (info.Length != a.t || Sha(tmp) != a.h)
            { File.Delete(tmp); throw new Exception("arquivo baixado nao confere"); }
            if (File.Exists(arq)) { File.SetAttributes(arq, FileAttributes.Normal); File.Delete(arq); }
            File.Move(tmp, arq);
        }

        /// <summary>envia relatorios de crash (.dmp na pasta do jogo) com o mesmo login do launcher</summary>
        public void EnviarCrashes()
        {
            try
            {
                // Sent dumps move here, so each is sent once.
                string enviados = Path.Combine(pasta, "crash_enviados");
                foreach (string dmp in Directory.GetFiles(pasta, "*.dmp"))
                {
                    var info = new FileInfo(dmp);
                    // Empty dumps and those over 16 MiB are skipped.
                    if (info.Length == 0 || info.Length > 16 * 1024 * 1024) continue;
                    if (DateTime.Now - info.LastWriteTime < TimeSpan.FromSeconds(30)) continue; // escrita em andamento
                    try
                    {
                        var req = Pedido(Cfg.Url + "crash?arquivo=" + Uri.EscapeDataString(info.Name));
                        req.Method = "POST"; req.ContentType = "application/octet-stream"; req.ContentLength = info.Length;
                        using (var dst = req.GetRequestStream())
                        using (var src = File.OpenRead(dmp)) src.CopyTo(dst);
                        // The dump is moved only after the server returns a response.
                        using (req.GetResponse()) { }
                        Directory.CreateDirectory(enviados);
                        string onde = Path.Combine(enviados, info.Name);
                        if (File.Exists(onde)) File.Delete(onde);
                        File.Move(dmp, onde);
                    }
                    catch { } // sem rede/sem login: o relatorio fica la para a proxima vez
                }
                // limita a 10 relatorios guardados
                if (Directory.Exists(enviados))
                {
                    // Newest first by write time; all beyond the first 10 are deleted.
                    var vistos = new DirectoryInfo(enviados).GetFiles("*.dmp");
                    Array.Sort(vistos, delegate(FileInfo a, FileInfo b) { return b.LastWriteTime.CompareTo(a.LastWriteTime); });
                    for (int i = 10; i < vistos.Length; i++) try { vistos[i].Delete(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>escreve o [LOGIN_SERVER] e abre o jogo; o ini sai sozinho apos o login</summary>
        public void AbrirJogo()
        {
            // Written on every launch from Cfg; the thread below deletes it later.
            string ini = Path.Combine(pasta, "Server.ini");
            File.WriteAllText(ini, "[LOGIN_SERVER]\r\nCOUNT=1\r\nIP_0=" + Cfg.Ip + "\r\nPort_0=" + Cfg.Porta + "\r\n");
            var info = new ProcessStartInfo(Path.Combine(pasta, "Hero.exe"), "!TianDiHuangLauncher~#");
            info.WorkingDirectory = pasta; info.UseShellExecute = false;
            var proc = Process.Start(info);
            // apaga o ini quando o jogo fecha ou depois de 5 min
            new Thread(delegate()
            {
                // Waits for exit up to ApagarIniSegundos, 300 s; if the process is unknown or the
                // wait throws, it just sleeps that long.
                try { if (proc != null) proc.WaitForExit(Cfg.ApagarIniSegundos * 1000); else Thread.Sleep(Cfg.ApagarIniSegundos * 1000); }
                catch { Thread.Sleep(Cfg.ApagarIniSegundos * 1000); }
                try { File.Delete(ini); } catch { }
                // Closes the launcher once the ini is gone, whether or not the game is still
                // running.
                Application.Exit();
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// ReShade is switched off by renaming d3d9.dll to the .desligado name and on by renaming it
    /// back.
    /// </summary>
    static class ReShade
    {
        const string Dll = "d3d9.dll", Fora = "d3d9.dll.desligado", Preset = "FenreVoRemastered.ini";
        public static bool EDll(string rel) { return string.Equals(rel, Dll, StringComparison.OrdinalIgnoreCase); }
        /// <summary>ReShade ligado: se foi desligado antes, volta o d3d9.dll</summary>
        public static void Preparar(string pasta, bool ligado)
        {
            string a = Path.Combine(pasta, Dll), b = Path.Combine(pasta, Fora);
            try { if (ligado && !File.Exists(a) && File.Exists(b)) File.Move(b, a); }
            catch { }
        }

        public static void Aplicar(string pasta, bool ligado)
        {
            // Turning off replaces any older backup; turning on removes a stale backup once the
            // dll is present.
            string a = Path.Combine(pasta, Dll), b = Path.Combine(pasta, Fora);
            try
            {
                if (!ligado && File.Exists(a)) { if (File.Exists(b)) File.Delete(b); File.Move(a, b); }
                if (ligado && File.Exists(a) && File.Exists(b)) File.Delete(b);
            }
            catch { }
        }

        /// <summary>Version increments whenever the shipped preset changes.</summary>
        public const int VersaoPreset = 2;

        /// <summary>Points ReShade.ini at the shipped preset and clears an IntermediateCachePath that belongs to another user.</summary>
        public static bool UsarPresetNovo(string pasta)
        {
            // Needs both the shipped preset and ReShade.ini, otherwise returns false; any I/O
            // error also returns false.
            string arq = Path.Combine(pasta, "ReShade.ini");
            if (!File.Exists(Path.Combine(pasta, Preset)) || !File.Exists(arq)) return false;
            try
            {
                var linhas = new System.Collections.Generic.List<string>(File.ReadAllLines(arq));
                bool achou = false;
                for (int i = 0; i < linhas.Count; i++)
                {
                    if (linhas[i].StartsWith("PresetPath=", StringComparison.OrdinalIgnoreCase)) { linhas[i] = "PresetPath=.\\" + Preset; achou = true; }
                    else if (linhas[i].StartsWith("IntermediateCachePath=", StringComparison.OrdinalIgnoreCase))
                    {
                        string v = linhas[i].Substring("IntermediateCachePath=".Length).Trim();
                        // Cleared only when the path is under some \Users\ folder other than the
                        // current user's, e.g. "C:\Users\other\Temp" for any user not named other.
                        if (v.Length > 0 && v.IndexOf("\\Users\\", StringComparison.OrdinalIgnoreCase) >= 0 && v.IndexOf("\\Users\\" + Environment.UserName + "\\", StringComparison.OrdinalIgnoreCase) < 0) linhas[i] = "IntermediateCachePath=";
                    }
                }
                if (!achou)
                {
                    int g = linhas.FindIndex(delegate(string l) { return l.Trim().Equals("[GENERAL]", StringComparison.OrdinalIgnoreCase); });
                    // Without a [GENERAL] section one is appended so the inserted PresetPath has a
                    // section.
                    if (g < 0) { linhas.Add("[GENERAL]"); g = linhas.Count - 1; }
                    linhas.Insert(g + 1, "PresetPath=.\\" + Preset);
                }
                File.WriteAllLines(arq, linhas.ToArray());
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>Texturas originais e alternativas como hard links (mesmo arquivo no disco, zero GB extra)</summary>
    static class Texturas
    {
        /// <summary>
        /// When hard linking fails, Ligar falls back to a full copy.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateHardLink(string novo, string existente, IntPtr seg);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle h, out Info i);
        /// <summary>
        /// Mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout; Pack=4 keeps the three FILETIME
        /// longs right after attr with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct Info { public uint attr; public long c, a, w; public uint serial, hi, lo, links, idxHi, idxLo; }

        /// <summary>
        /// Volume serial plus file index identifies the physical file, so two hard links to it give
        /// the same string; null on any error.
        /// </summary>
        static string Id(string arq)
        {
            try
            {
                using (var fs = new FileStream(arq, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    Info i;
                    if (GetFileInformationByHandle(fs.SafeFileHandle, out i))
                        return i.serial + ":" + i.idxHi + ":" + i.idxLo;
                }
            }
            catch { }
            return null;
        }

        static void Ligar(string src, string dst)
        {
            // CreateHardLink fails if the destination exists, so the old file is removed first.
            if (File.Exists(dst)) { File.SetAttributes(dst, FileAttributes.Normal); File.Delete(dst); }
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            if (!CreateHardLink(dst, src, IntPtr.Zero)) File.Copy(src, dst, true);
        }

        static void Par(string pasta, string cla, string hdp, string rel, string dst, bool hd)
        {
            string src = Path.Combine(cla, rel);
            // HD is used only when enabled and an HD file of the same relative name exists;
            // otherwise the classic texture is used.
            if (hd && File.Exists(Path.Combine(hdp, rel))) src = Path.Combine(hdp, rel);
            string esperado = Id(src);
            string atual = File.Exists(dst) ? Id(dst) : null;
            // Skips relinking when the destination is already the same physical file; a null Id
            // always relinks.
            if (esperado != null && esperado == atual) return;
            Ligar(src, dst);
        }

        public static void Aplicar(string pasta, bool hd)
        {
            string cla = Path.Combine(pasta, "texturas", "classicas");
            string hdp = Path.Combine(pasta, "texturas", "hd");
            // Without the classicas folder the extra textures are skipped too.
            if (!Directory.Exists(cla)) return;
            foreach (string f in Directory.GetFiles(cla))
            {
                if (f.EndsWith(".baixando", StringComparison.OrdinalIgnoreCase)) continue;
                string nome = Path.GetFileName(f);
                Par(pasta, cla, hdp, nome, Path.Combine(pasta, "character", "Txtr", nome), hd);
            }
            string cex = Path.Combine(pasta, "texturas", "classicas_extra");
            string hdex = Path.Combine(pasta, "texturas", "hd_extra");
            if (!Directory.Exists(cex)) return;
            foreach (string f in Directory.GetFiles(cex, "*", SearchOption.AllDirectories))
            {
                if (f.EndsWith(".baixando", StringComparison.OrdinalIgnoreCase)) continue;
                // Path below classicas_extra, mirrored at the same place under the game folder.
                string rel = f.Substring(cex.Length + 1);
                Par(pasta, cex, hdex, rel, Path.Combine(pasta, rel), hd);
            }
        }
    }

    /// <summary>servidor, contas e dados fixos</summary>
    static class Cfg
    {
        /// <summary>
        /// FENREVO_URL overrides the default; the value must end with '/', since file paths are
        /// appended directly.
        /// </summary>
        public static string Url { get { return Environment.GetEnvironmentVariable("FENREVO_URL") ?? "https://atualizacao.example/"; } }
        public static string Usuario { get { return "USUARIO_PLACEHOLDER"; } }
        public static string Senha { get { return "SENHA_PLACEHOLDER"; } }
        public static string Ip { get { return "203.0.113.10"; } }
        public static string Porta { get { return "PORTA_PLACEHOLDER"; } }
        public static string StatusUrl { get { return Environment.GetEnvironmentVariable("FENREVO_STATUS_URL") ?? "https://status.example/"; } }
        public static string SiteUrl { get { return "https://site.example/"; } }
        /// <summary>
        /// Seconds AbrirJogo waits before deleting Server.ini.
        /// </summary>
        public const int ApagarIniSegundos = 300;
    }
}
