// Stand-in for the update and status server, which can't be reached here: an HttpListener on
// 127.0.0.1 that serves a folder of game files the way the launcher asks for them.
// Uso: Servidor.exe PORTA PASTA_DO_JOGO [chave=valor ...], com as chaves
//   usuario, senha   credenciais Basic esperadas (401 quando nao conferem; o status nao as pede)
//   launcher         arquivo servido em launcher/FenreVo.exe e launcher/versao.txt (404 sem ele)
//   crash            pasta onde os relatorios de POST crash?arquivo= ficam
//   versao           versao do manifesto; c e remover: caminhos separados por virgula
//   online, jogadores  o que o status responde
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenreVo.Stubs
{
    public class Servidor
    {
        readonly HttpListener ouvinte = new HttpListener();
        readonly string pasta;
        readonly Dictionary<string, string> opcoes = new Dictionary<string, string>();

        public Servidor(int porta, string pasta, params string[] ajustes)
        {
            this.pasta = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string s in ajustes) { int i = s.IndexOf('='); opcoes[s.Substring(0, i)] = s.Substring(i + 1); }
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            ouvinte.Start();
            new Thread(delegate()
            {
                while (true)
                {
                    HttpListenerContext x;
                    try { x = ouvinte.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Atender(x); });
                }
            }) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            new Servidor(int.Parse(args[0]), args[1], args.Skip(2).ToArray());
            Console.WriteLine("Servindo " + args[1] + " em http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Parar() { ouvinte.Close(); }

        string Opcao(string k) { string v; return opcoes.TryGetValue(k, out v) ? v : ""; }
        string[] Lista(string k) { return Opcao(k).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }

        static string Sha(string arq)
        {
            using (var fs = File.OpenRead(arq))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>manifesto.json calculado dos arquivos reais da pasta</summary>
        string Manifesto()
        {
            var arquivos = new List<Dictionary<string, object>>();
            foreach (string f in Directory.GetFiles(pasta, "*", SearchOption.AllDirectories))
            {
                string p = f.Substring(pasta.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                var a = new Dictionary<string, object> { { "p", p }, { "t", new FileInfo(f).Length }, { "h", Sha(f) } };
                if (p.StartsWith("texturas/hd/") || p.StartsWith("texturas/hd_extra/")) a["g"] = "hd";
                if (Lista("c").Contains(p)) a["c"] = true;
                arquivos.Add(a);
            }
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new Dictionary<string, object>
                { { "versao", Opcao("versao") }, { "arquivos", arquivos }, { "remover", Lista("remover") } });
        }

        void Atender(HttpListenerContext x)
        {
            HttpListenerRequest req = x.Request;
            HttpListenerResponse resp = x.Response;
            string rota = req.Url.AbsolutePath.TrimStart('/');
            string login = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Opcao("usuario") + ":" + Opcao("senha")));
            try
            {
                Stream corpo = Stream.Null;
                if (rota == "status")
                    corpo = Texto(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                        { { "online", Opcao("online") == "true" }, { "jogadores", int.Parse(Opcao("jogadores")) } }));
                else if (req.Headers["Authorization"] != login) resp.StatusCode = 401;
                else if (rota == "manifesto.json") corpo = Texto(Manifesto());
                else if (rota.StartsWith("arquivos/"))
                    corpo = File.OpenRead(Path.Combine(pasta, Uri.UnescapeDataString(rota.Substring("arquivos/".Length))));
                else if (rota == "launcher/versao.txt") corpo = Texto(Sha(Opcao("launcher")));
                else if (rota == "launcher/FenreVo.exe") corpo = File.OpenRead(Opcao("launcher"));
                else if (rota == "crash" && req.HttpMethod == "POST")
                {
                    Directory.CreateDirectory(Opcao("crash"));
                    using (var f = File.Create(Path.Combine(Opcao("crash"), Path.GetFileName(req.QueryString["arquivo"]))))
                        req.InputStream.CopyTo(f);
                }
                else resp.StatusCode = 404;
                using (corpo) corpo.CopyTo(resp.OutputStream);
            }
            catch (Exception e)
            {
                // Arquivo ou launcher que nao existe (ou ajuste que falta): 404.
                Console.WriteLine(rota + ": " + e.Message);
                resp.StatusCode = 404;
            }
            resp.Close();
        }

        static Stream Texto(string s) { return new MemoryStream(Encoding.UTF8.GetBytes(s)); }
    }
}
