/*
 * Runs the mail sender against a netDumbster SMTP server on a random loopback port. Each test gets
 * its sender from NovoEmail and adjusts it. Tests that expect delivery parse the captured message
 * with MimeKit and check recipients, subject, HTML body, sender or attachment, with a return of 0
 * marking success. Failure tests use an empty field, a port with no listener, a malformed address,
 * a missing file or a TLS request. They check for a return of 1, check the error text, and check
 * that the server received nothing.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;
using netDumbster.smtp;
using Xunit;

namespace CyriZo.Tests
{
    public class HNovoEmailTests
    {
        /// <summary>
        /// Loopback with a random port, so tests read the actual port back from Configuration.Port.
        /// </summary>
        private static SimpleSmtpServer NovoServidor()
        {
            return Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free port. Stopping the listener straight away leaves
        /// nothing on that port, so a later connection attempt fails.
        /// </summary>
        private static int PortaSemServidor()
        {
            var mOuvinte = new TcpListener(IPAddress.Loopback, 0);
            mOuvinte.Start();
            int mPorta = ((IPEndPoint)mOuvinte.LocalEndpoint).Port;
            mOuvinte.Stop();
            return mPorta;
        }

        /// <summary>
        /// Defaults to a plain, non-TLS connection and a fixed sender; tests call ConfiguraServidor
        /// or Remetente again to replace either.
        /// </summary>
        private static HNovoEmail NovoEmail(int pPorta)
        {
            var mEmail = new HNovoEmail();
            mEmail.ConfiguraServidor("127.0.0.1", pPorta, false);
            mEmail.Remetente("Remetente", "remetente@cyrizo.test", "senha");
            return mEmail;
        }

        /// <summary>
        /// Assert.Single fails unless exactly one message arrived. The raw data text is turned back
        /// into UTF-8 bytes so MimeKit can parse headers, body and attachments.
        /// </summary>
        private static MimeMessage Recebida(SimpleSmtpServer pServidor)
        {
            var mMensagem = Assert.Single(pServidor.ReceivedEmail);
            return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mMensagem.Data)));
        }

        private static string[] Destinatarios(MimeMessage pMensagem)
        {
            // Compares only the addresses, in To-header order, so display names play no part.
            return pMensagem.To.Mailboxes.Select(m => m.Address).ToArray();
        }

        [Fact]
        public void EnviaParaTodosComAssuntoCorpoERemetente()
        {
            using var mServidor = NovoServidor();
            var mEmail = NovoEmail(mServidor.Configuration.Port);
            // Replaces the sender from NovoEmail; the accented name checks that non-ASCII text
            // comes back intact after MIME parsing.
            mEmail.Remetente("José Conceição", "jose@cyrizo.test", "senha");
            mEmail.AdicionarDestinatario("ana@cyrizo.test");
            mEmail.AdicionarDestinatario("rui@cyrizo.test");
            string mErro = "";

            Assert.Equal(0, mEmail.EnviarEmailRet("Relatório de ação", "<p>Olá, <b>João</b>!</p>", ref mErro));

            var mMensagem = Recebida(mServidor);
            Assert.Equal(new[] { "ana@cyrizo.test", "rui@cyrizo.test" }, Destinatarios(mMensagem));
            Assert.Equal("Relatório de ação", mMensagem.Subject);
            Assert.Equal("<p>Olá, <b>João</b>!</p>", mMensagem.HtmlBody);
            var mDe = Assert.Single(mMensagem.From.Mailboxes);
            Assert.Equal("José Conceição", mDe.Name);
            Assert.Equal("jose@cyrizo.test", mDe.Address);
        }

        [Fact]
        public void RemoverDestinatarioERemoverTodos()
        {
            using var mServidor = NovoServidor();
            var mEmail = NovoEmail(mServidor.Configuration.Port);
            mEmail.AdicionarDestinatario("ana@cyrizo.test");
            mEmail.AdicionarDestinatario("rui@cyrizo.test");
            // Removal goes by address, so only rui remains for the first send.
            mEmail.RemoverDestinatario("ana@cyrizo.test");

            Assert.Equal(0, mEmail.EnviarEmail("Assunto", "<p>corpo</p>"));
            Assert.Equal(new[] { "rui@cyrizo.test" }, Destinatarios(Recebida(mServidor)));

            // A second server keeps the first one's single received message apart from the next
            // send.
            using var mSegundo = NovoServidor();
            mEmail.ConfiguraServidor("127.0.0.1", mSegundo.Configuration.Port, false);
            // With the recipient list empty, EnviarEmail returns 1 and the new server gets
            // nothing.
            mEmail.RemoverTodosDestinatarios();
            Assert.Equal(1, mEmail.EnviarEmail("Assunto", "<p>corpo</p>"));
            Assert.Equal(0, mSegundo.ReceivedEmailCount);
        }

        [Fact]
        public void AnexoChegaESegundoSubstituiOPrimeiro()
        {
            string mPasta = Directory.CreateTempSubdirectory().FullName;
            string mPrimeiro = Path.Combine(mPasta, "primeiro.txt");
            string mSegundo = Path.Combine(mPasta, "segundo.txt");
            File.WriteAllText(mPrimeiro, "conteúdo do primeiro");
            File.WriteAllText(mSegundo, "conteúdo do segundo");
            using var mServidor = NovoServidor();
            var mEmail = NovoEmail(mServidor.Configuration.Port);
            mEmail.AdicionarDestinatario("ana@cyrizo.test");
            mEmail.AdicionarAnexo(mPrimeiro);
            // The second call replaces the first attachment, so exactly one attachment,
            // segundo.txt, must arrive.
            mEmail.AdicionarAnexo(mSegundo);

            Assert.Equal(0, mEmail.EnviarEmail("Com anexo", "<p>segue</p>"));

            var mAnexo = Assert.IsType<MimePart>(Assert.Single(Recebida(mServidor).Attachments));
            Assert.Equal("segundo.txt", mAnexo.FileName);
            var mConteudo = new MemoryStream();
            // DecodeTo undoes the transfer encoding, so the bytes can be compared directly with
            // the file on disk.
            mAnexo.Content.DecodeTo(mConteudo);
            Assert.Equal(File.ReadAllBytes(mSegundo), mConteudo.ToArray());
            Directory.Delete(mPasta, true);
        }

        [Fact]
        public void CamposVaziosRetornamUmSemTextoENadaEnviam()
        {
            using var mServidor = NovoServidor();
            int mPorta = mServidor.Configuration.Port;
            var mSemRemetente = NovoEmail(mPorta);
            // Each of the three objects lacks one thing: sender fields, recipients (none were
            // added), or a host (whitespace only).
            mSemRemetente.Remetente("", "", "");
            mSemRemetente.AdicionarDestinatario("ana@cyrizo.test");
            var mSemDestinatario = NovoEmail(mPorta);
            var mSemServidor = NovoEmail(mPorta);
            mSemServidor.ConfiguraServidor(" ", mPorta, false);
            mSemServidor.AdicionarDestinatario("ana@cyrizo.test");

            foreach (var mEmail in new[] { mSemRemetente, mSemDestinatario, mSemServidor })
            {
                // Starting from "anterior" shows that these cases return 1 without writing any
                // error text.
                string mErro = "anterior";
                Assert.Equal(1, mEmail.EnviarEmailRet("Assunto", "<p>corpo</p>", ref mErro));
                Assert.Equal("anterior", mErro);
            }
            Assert.Equal(0, mServidor.ReceivedEmailCount);
        }

        [Fact]
        public void FalhaSmtpRetornaUmComAMensagemDaExcecao()
        {
            // Nothing listens on this port, so the connection attempt itself fails.
            var mEmail = NovoEmail(PortaSemServidor());
            mEmail.AdicionarDestinatario("ana@cyrizo.test");
            string mErro = "";

            Assert.Equal(1, mEmail.EnviarEmailRet("Assunto", "<p>corpo</p>", ref mErro));
            Assert.StartsWith("Failure sending mail.", mErro);
        }

        [Fact]
        public void EnderecoInvalidoOuAnexoAusenteRetornaUmComOErro()
        {
            using var mServidor = NovoServidor();
            var mEmail = NovoEmail(mServidor.Configuration.Port);
            mEmail.AdicionarDestinatario("não é endereço");
            string mErro = "";

            Assert.Equal(1, mEmail.EnviarEmailRet("Assunto", "<p>corpo</p>", ref mErro));
            // The malformed address makes the send return 1 with the address-format error text.
            Assert.StartsWith("The specified string is not in the form required for an e-mail address.", mErro);

            mEmail.RemoverTodosDestinatarios();
            mEmail.AdicionarDestinatario("ana@cyrizo.test");
            // A missing attachment file also returns 1; the new error text replaces the previous
            // one and names the file.
            mEmail.AdicionarAnexo(Path.Combine(Path.GetTempPath(), "anexo-ausente.txt"));
            Assert.Equal(1, mEmail.EnviarEmailRet("Assunto", "<p>corpo</p>", ref mErro));
            Assert.Contains("anexo-ausente.txt", mErro);
            // Neither failed attempt delivered a message.
            Assert.Equal(0, mServidor.ReceivedEmailCount);
        }

        [Fact]
        public void PortaDecideTlsSalvoParaCST0284()
        {
            using var mServidor = NovoServidor();
            var mEmail = NovoEmail(mServidor.Configuration.Port);
            // TLS is requested against the plain test server on its random port.
            mEmail.ConfiguraServidor("127.0.0.1", mServidor.Configuration.Port, true);
            mEmail.AdicionarDestinatario("ana@cyrizo.test");
            mEmail.CustomID = "CST0001";
            string mErro = "";

            // Outside ports 465, 587 and 993, TLS that was asked for stays on: no message in clear.
            Assert.Equal(1, mEmail.EnviarEmailRet("Assunto", "<p>corpo</p>", ref mErro));
            Assert.Equal(0, mServidor.ReceivedEmailCount);

            // With CustomID set to CST0284, the call still returns 1 with a non-empty error and
            // delivers nothing.
            mEmail.CustomID = "CST0284";
            mErro = "";
            Assert.Equal(1, mEmail.EnviarEmailRet("Assunto", "<p>corpo</p>", ref mErro));
            Assert.NotEqual("", mErro);
            Assert.Equal(0, mServidor.ReceivedEmailCount);
        }

        [Fact]
        public void EnviaPelaInterface()
        {
            using var mServidor = NovoServidor();
            // Going through IHNovoEmail, EnviarEmail takes the error by ref, unlike the
            // two-argument class call used earlier.
            IHNovoEmail mEmail = NovoEmail(mServidor.Configuration.Port);
            mEmail.CustomID = "CST0001";
            mEmail.AdicionarDestinatario("ana@cyrizo.test");
            string mErro = "";

            Assert.Equal(0, mEmail.EnviarEmail("Pela interface", "<p>corpo</p>", ref mErro));
            Assert.Equal("Pela interface", Recebida(mServidor).Subject);

            // Reconfiguring through the interface points the same object at a dead port, so the
            // second send fails with the SMTP failure text.
            mEmail.ConfiguraServidor("127.0.0.1", PortaSemServidor(), false);
            Assert.Equal(1, mEmail.EnviarEmail("Pela interface", "<p>corpo</p>", ref mErro));
            Assert.StartsWith("Failure sending mail.", mErro);
        }
    }
}
