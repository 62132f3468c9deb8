using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FenreVo.Stubs;
using Xunit;

// Cfg.Url vem do ambiente do processo: um teste por vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenreVo
{
    /// <summary>
    /// Cada teste roda as classes do launcher contra o servidor substituto (stubs/Servidor), numa
    /// porta livre de 127.0.0.1, servindo uma copia de stubs/jogo com o Hero.exe substituto.
    /// </summary>
    public class Testes : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new Guid per test instance keeps each test's tree apart from every other test's tree.
        /// </summary>
        readonly string raiz = Path.Combine(Path.GetTempPath(), "fenrevo_" + Guid.NewGuid().ToString("N"));
        readonly string servido, jogo, recebidos;
        Servidor srv;

        public Testes()
        {
            servido = Path.Combine(raiz, "servido"); jogo = Path.Combine(raiz, "jogo"); recebidos = Path.Combine(raiz, "recebidos");
            // Each built game file is copied into servido under the same relative path, so the
            // manifest the server computes from that folder lists exactly these files plus
            // Hero.exe.
            foreach (string f in Directory.GetFiles(Path.Combine(Bin, "jogo"), "*", SearchOption.AllDirectories))
                Escrever(servido, f.Substring(Path.Combine(Bin, "jogo").Length + 1), File.ReadAllBytes(f));
            File.Copy(Path.Combine(Bin, "Hero.exe"), Path.Combine(servido, "Hero.exe"));
            // The game folder starts with only an empty file named by Instalador.Marca; everything
            // else comes from the test or the update.
            Escrever(jogo, Instalador.Marca, new byte[0]);
        }

        public void Dispose()
        {
            // srv stays null in tests that never call Iniciar, such as the game-launch test.
            if (srv != null) srv.Parar();
            // Deletion errors are ignored, so cleanup never fails a test.
            try { Directory.Delete(raiz, true); } catch { }
        }

        static void Escrever(string pasta, string rel, byte[] dados)
        {
            string arq = Path.Combine(pasta, rel);
            // Creates intermediate folders such as character/Txtr before writing nested relative
            // paths.
            Directory.CreateDirectory(Path.GetDirectoryName(arq));
            File.WriteAllBytes(arq, dados);
        }

        static string Ler(string pasta, string rel) { return File.ReadAllText(Path.Combine(pasta, rel)); }

        /// <summary>Servidor com as credenciais do Cfg; um ajuste repetido vale pelo ultimo.</summary>
        void Iniciar(params string[] ajustes)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            // Binding port 0 makes the OS pick a free port. The listener is stopped at once so the
            // Servidor can take that port.
            l.Start(); int porta = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            // The crash folder given to the server is recebidos, so uploaded reports land where
            // the crash test reads them.
            srv = new Servidor(porta, servido, new[] { "usuario=" + Cfg.Usuario, "senha=" + Cfg.Senha, "crash=" + recebidos }.Concat(ajustes).ToArray());
            Environment.SetEnvironmentVariable("FENREVO_URL", "http://127.0.0.1:" + porta + "/");
            Environment.SetEnvironmentVariable("FENREVO_STATUS_URL", "http://127.0.0.1:" + porta + "/status");
        }

        static void Esperar(Func<bool> condicao)
        {
            // Polls at most 300 times, 50 ms apart (about 15 s), pumping Windows messages so the
            // window and its callbacks progress. The final assert fails the test on timeout.
            for (int i = 0; i < 300 && !condicao(); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(condicao());
        }

        [Fact]
        public void AtualizacaoBaixaOQueFaltaOuDifereRemoveEUsaATexturaClassicaSemHD()
        {
            // The local file is all zeros but has the served file's length, so only a content hash
            // can tell them apart.
            Escrever(jogo, "d3d9.dll", new byte[new FileInfo(Path.Combine(servido, "d3d9.dll")).Length]);
            Escrever(jogo, "FenreVoRemastered.ini", Encoding.UTF8.GetBytes("meu preset"));
            Escrever(jogo, "velho.txt", new byte[1]);
            // c marks the ini as a player file that the update must not overwrite, and remover
            // lists the stale file to delete.
            Iniciar("c=FenreVoRemastered.ini", "remover=velho.txt");
            var at = new Atualizador(jogo);
            // With HD off, manifest entries under texturas/hd/ (group "hd") are not kept, and
            // pele.dds must end up with the classic content.
            at.SalvarOpcao("texturas_hd", false);
            at.Rodar();
            Assert.Equal(File.ReadAllBytes(Path.Combine(servido, "Hero.exe")), File.ReadAllBytes(Path.Combine(jogo, "Hero.exe")));
            Assert.Equal(Ler(servido, "d3d9.dll"), Ler(jogo, "d3d9.dll"));
            Assert.Equal("meu preset", Ler(jogo, "FenreVoRemastered.ini"));
            Assert.False(File.Exists(Path.Combine(jogo, "velho.txt")));
            Assert.False(Directory.Exists(Path.Combine(jogo, "texturas", "hd")));
            Assert.Equal("textura classica\n", Ler(jogo, "character/Txtr/pele.dds"));
        }

        [Fact]
        public void ArquivoPessoalQueFaltaEBaixadoEDepoisFicaComoOJogadorDeixou()
        {
            Iniciar();
            var at = new Atualizador(jogo);
            // The first run downloads the missing ReShade.ini. The second run must leave it as it
            // is.
            at.Rodar();
            Assert.Contains("PresetPath=.\\FenreVoRemastered.ini", Ler(jogo, "ReShade.ini"));
            at.Rodar();
            Assert.Contains("PresetPath=.\\FenreVoRemastered.ini", Ler(jogo, "ReShade.ini"));
        }

        [Fact]
        public void HDLigaATexturaHDELimparCacheConfereTudoDeNovo()
        {
            Iniciar();
            var at = new Atualizador(jogo);
            at.Rodar();
            Assert.Equal("textura em alta resolucao\n", Ler(jogo, "character/Txtr/pele.dds"));
            // Mudado no lugar com o mesmo tamanho e a mesma data: o cache de hash nao ve.
            string pele = Path.Combine(jogo, "texturas", "classicas", "pele.dds");
            // The same fixed timestamp is set before the cached run and again after the rewrite,
            // so size and modification time look unchanged.
            DateTime quando = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(pele, quando);
            at.Rodar();
            // Same length as the served "textura classica\n", so the size check cannot catch the
            // change.
            File.WriteAllText(pele, "TEXTURA CLASSICA\n");
            File.SetLastWriteTimeUtc(pele, quando);
            at.Rodar();
            // The edit survives because the cached entry still matches. After LimparCache the file
            // is hashed again and restored.
            Assert.Equal("TEXTURA CLASSICA\n", File.ReadAllText(pele));
            at.LimparCache();
            at.Rodar();
            Assert.Equal("textura classica\n", File.ReadAllText(pele));
        }

        [Fact]
        public void CredenciaisErradasDaoErro()
        {
            Iniciar("senha=errada");
            var e = Assert.Throws<WebException>(() => new Atualizador(jogo).Rodar());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
        }

        [Fact]
        public void CrashesProntosSaoEnviadosEFicamOsDezMaisNovos()
        {
            string enviados = Path.Combine(jogo, "crash_enviados");
            for (int i = 0; i < 10; i++)
            {
                Escrever(enviados, "antigo" + i + ".dmp", new byte[1]);
                // Ten already-sent dumps dated 1 to 10 days back, so antigo9 is the oldest.
                File.SetLastWriteTime(Path.Combine(enviados, "antigo" + i + ".dmp"), DateTime.Now.AddDays(-1 - i));
            }
            Escrever(jogo, "pronto.dmp", new byte[] { 1, 2, 3 });
            // Dated a minute back, pronto.dmp counts as finished. escrevendo.dmp keeps its current
            // time and must stay in place.
            File.SetLastWriteTime(Path.Combine(jogo, "pronto.dmp"), DateTime.Now.AddMinutes(-1));
            Escrever(jogo, "escrevendo.dmp", new byte[] { 4 });
            Iniciar();
            new Atualizador(jogo).EnviarCrashes();
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(recebidos, "pronto.dmp")));
            Assert.True(File.Exists(Path.Combine(enviados, "pronto.dmp")));
            Assert.True(File.Exists(Path.Combine(jogo, "escrevendo.dmp")));
            Assert.Equal(10, Directory.GetFiles(enviados).Length);
            // After pronto.dmp is moved in there are 11 files; trimming to the ten newest drops
            // antigo9.
            Assert.False(File.Exists(Path.Combine(enviados, "antigo9.dmp")));
        }

        [Fact]
        public void JogarEscreveServerIniAbreOJogoEApagaOIni()
        {
            File.Copy(Path.Combine(Bin, "Hero.exe"), Path.Combine(jogo, "Hero.exe"));
            new Atualizador(jogo).AbrirJogo();
            Esperar(() => File.Exists(Path.Combine(jogo, "Hero.log")) && !File.Exists(Path.Combine(jogo, "Server.ini")));
            string log = Ler(jogo, "Hero.log");
            Assert.Contains("!TianDiHuangLauncher~#", log);
            Assert.Contains("[LOGIN_SERVER]", log);
        }

        [Fact]
        public void AutoAtualizacaoTrocaOLauncherEIniciaONovo()
        {
            // O FenreVo.exe construido, como processo; o "launcher novo" e o Hero.exe substituto.
            string lancador = Path.Combine(raiz, "lancador"), exe = Path.Combine(lancador, "FenreVo.exe");
            string novo = Path.Combine(servido, "Hero.exe");
            Escrever(lancador, Instalador.Marca, new byte[0]);
            File.Copy(Path.Combine(Bin, "FenreVo.exe"), exe);
            Iniciar("launcher=" + novo);
            // WaitForExit covers only the old launcher. The replacement is awaited through its
            // log.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false }).WaitForExit();
            Esperar(() => File.Exists(Path.Combine(lancador, "Hero.log")));
            // The built executable's bytes must have been replaced with the served file.
            Assert.Equal(File.ReadAllBytes(novo), File.ReadAllBytes(exe));
        }

        [Fact]
        public void JanelaMostraOStatusEOErroDaAtualizacao()
        {
            // Senha errada: a atualizacao que a janela inicia (na pasta do executavel de teste)
            // para no 401 e o erro aparece na janela; o status nao pede login.
            Iniciar("senha=errada", "online=true", "jogadores=1234");
            using (var j = new Janela())
            {
                j.Show();
                // Private fields are read by reflection. Online status arrives even though the
                // update fails on the wrong password.
                Esperar(() => Equals(Campo(j, "online"), true) && Equals(Campo(j, "falhou"), true));
                Assert.Equal(1234, Campo(j, "jogadores"));
                Assert.StartsWith("Erro: ", (string)Campo(j, "texto"));
                // Arrastada pelo botao fechar, a janela segue o mouse e nao fecha; um clique fecha.
                var f = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                // Takes the rectangle E returns for RFechar and moves 10 px right and down, so the
                // point lies inside the close button.
                var x = ((System.Drawing.Rectangle)typeof(Janela).GetMethod("E", f).Invoke(j, new[] { typeof(Janela).GetField("RFechar", f).GetValue(null) })).Location + new System.Drawing.Size(10, 10);
                // Calls the protected Control mouse handlers directly, so no real input is needed.
                // dx shifts only the X coordinate.
                void Mouse(string ev, int dx) => typeof(Control).GetMethod(ev, f).Invoke(j, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x.X + dx, x.Y, 0) });
                var antes = j.Location;
                Mouse("OnMouseDown", 0); Mouse("OnMouseMove", 30); Mouse("OnMouseUp", 0);
                // A 30 px drag must move the window by exactly 30 px instead of closing it.
                Assert.Equal(antes.X + 30, j.Location.X);
                Assert.False(j.IsDisposed);
                Mouse("OnMouseDown", 0); Mouse("OnMouseUp", 0);
                Assert.True(j.IsDisposed);
            }
        }

        static object Campo(Janela j, string nome)
        {
            // GetField returns null for a renamed or missing field, which then throws here.
            return typeof(Janela).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(j);
        }
    }
}
