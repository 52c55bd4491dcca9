/*
 * Collects SMTP server settings, sender credentials, a semicolon-separated recipient string and
 * one attachment path through setter calls, then sends a single UTF-8 HTML message with
 * SmtpClient. The setters only store fields; nothing is checked until a send. All three public
 * send entry points run the same private routine, which validates the stored fields, builds the
 * MailMessage, picks the SSL mode and returns 0 on success or 1 on failure. The stored state is
 * kept after a send, so one instance can send again with the same settings.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;

namespace CyriZo
{
    /// <summary>
    /// AutoDual has COM generate a dual class interface, so COM clients can call these members by
    /// early or late binding.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class HNovoEmail : IHNovoEmail
    {

        private string mSMTP;
        private int mPorta;
        private string mRemetenteEmail;
        private string mRemetentePwd;
        private string mDestinatariosEmail;
        private string mAnexo;
        private bool mSSL;
        private string mRemetenteNome;
        /// <summary>
        /// This is the only field the constructor leaves unset, so it stays null until CustomID is
        /// assigned.
        /// </summary>
        private string mCustomID;

        /// <summary>
        /// Starting every string at "" lets the Trim checks in fEnviarEmail run before any setter
        /// is called.
        /// </summary>
        public HNovoEmail()
        {
            mSMTP = "";
            mPorta = 0;
            mRemetenteEmail = "";
            mRemetentePwd = "";
            mDestinatariosEmail = "";
            mAnexo = "";
            mSSL = false;
            mRemetenteNome = "";
        }

        public string CustomID
        {
            get { return mCustomID; }
            set { mCustomID = value; }
        }

        public void ConfiguraServidor(string pSMTP, int pPorta, bool pUsaSSL_TLS)
        {
            mSMTP = pSMTP;
            mPorta = pPorta;
            mSSL = pUsaSSL_TLS;
        }

        public void Remetente(string pRemetenteNome, string pRemetenteEmail, string pSenha)
        {
            mRemetenteEmail = pRemetenteEmail;
            mRemetenteNome = pRemetenteNome;
            mRemetentePwd = pSenha;
        }

        public void AdicionarDestinatario(string pDestinatarioEmail)
        {
            // Each address gets a trailing ';', so adding "a@x" then "b@y" gives "a@x;b@y;".
            // Duplicates are not checked and are stored twice.
            mDestinatariosEmail = mDestinatariosEmail + pDestinatarioEmail + ";";
        }

        public void RemoverDestinatario(string pDestinatarioEmail)
        {
            // Drops every exact, case-sensitive match and keeps the trailing ';'. For example,
            // "a;b;" splits to ["a","b",""], filters to ["b",""] and rejoins as "b;".
            mDestinatariosEmail = string.Join(";", mDestinatariosEmail.Split(';').Where(d => d != pDestinatarioEmail));
        }

        public void RemoverTodosDestinatarios()
        {
            mDestinatariosEmail = "";
        }

        public void AdicionarAnexo(string pCaminhoCompleto)
        {
            // Only one path is held, so a second call replaces the first, and "" turns the
            // attachment off.
            mAnexo = pCaminhoCompleto;
        }


        public int EnviarEmailRet(string pAssunto, string pMensagem, ref string pRetornoErro)
        {
            return fEnviarEmail(pAssunto, pMensagem, ref pRetornoErro);
        }

        public int EnviarEmail(string pAssunto, string pMensagem)
        {
            // The error text is written to a local and then discarded, so callers of this overload
            // only see 0 or 1.
            string aux = "";
            return fEnviarEmail(pAssunto, pMensagem, ref aux);
        }

        /// <summary>
        /// This is an explicit implementation, reachable only through an IHNovoEmail reference.
        /// </summary>
        int IHNovoEmail.EnviarEmail(string pAssunto, string pMensagem, ref string pRetornoErro)
        {
            return fEnviarEmail(pAssunto, pMensagem, ref pRetornoErro);
        }

        /// <summary>
        /// Returns 0 on success and 1 on any failure. Failures from validation set no error text;
        /// exceptions from building the addresses and the attachment, or thrown by Send, reach
        /// pRetornoErro.
        /// </summary>
        private int fEnviarEmail(string pAssunto, string pMensagem, ref string pRetornoErro)
        {
            int functionReturnValue;
            MailMessage mMail = new MailMessage();

            //checks the fields
            if(mRemetenteEmail.Trim() == "")
            {
                functionReturnValue = 1;
                return functionReturnValue;
            }

            if(mDestinatariosEmail.Trim() == "")
            {
                functionReturnValue = 1;
                return functionReturnValue;
            }

            if(mSMTP.Trim() == "")
            {
                functionReturnValue = 1;
                return functionReturnValue;
            }

            try
            {
                // Building the message runs inside the try too, so an invalid address or a missing
                // attachment file also becomes return code 1 with its error text.
                //sender

                mMail.From = new MailAddress(mRemetenteEmail);

                //recipients
                mMail.To.Clear();
                // The non-blank check above guarantees Length is at least 1, so the Substring
                // calls below cannot go out of range.
                var ListaDestinatarios = mDestinatariosEmail;
                //If we have a semicolon in the end, we delete it.
                if(mDestinatariosEmail.Substring(mDestinatariosEmail.Length - 1, 1) == ";")
                {
                    ListaDestinatarios = mDestinatariosEmail.Substring(0, mDestinatariosEmail.Length - 1);
                }
            
                string[] Destinatarios = ListaDestinatarios.Split(';');

                // UBound(array, 1) is Length - 1, so the loop visits each element. An empty
                // segment such as the one in "a;;b" makes MailAddress throw, and that is caught
                // below.
                for(int i = 0; i <= Microsoft.VisualBasic.Information.UBound(Destinatarios, 1); i++)
                    mMail.To.Add(new MailAddress(Destinatarios[i]));

                //subject and message
                mMail.Subject = pAssunto;
                mMail.Body = pMensagem;
                mMail.IsBodyHtml = true;

                //attachmments
                if(!string.IsNullOrEmpty(mAnexo))
                {
                    mMail.Attachments.Clear();
                    Attachment Anexo = new Attachment(mAnexo);
                    mMail.Attachments.Add(Anexo);
                }

                //extra options
                mMail.From = new MailAddress(mRemetenteEmail, mRemetenteNome);
                mMail.Priority = MailPriority.Normal;

                mMail.BodyEncoding = System.Text.Encoding.UTF8;


                using SmtpClient mSmtp = new SmtpClient(mSMTP, mPorta);
                mSmtp.UseDefaultCredentials = false;

                mSmtp.PickupDirectoryLocation = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(SmtpDeliveryMethod.PickupDirectoryFromIis);

                // The sender address doubles as the SMTP login user name.
                mSmtp.Credentials = new System.Net.NetworkCredential(this.mRemetenteEmail, this.mRemetentePwd);

                // This sets the baseline; the port switch below may override it.
                mSmtp.EnableSsl = mSSL;

                // Only customer "CST0284" keeps the caller's pUsaSSL_TLS choice on every port; every
                // other value, including a null CustomID, lets the port decide below.
                if(mCustomID != "CST0284")
                {
                    switch(mSmtp.Port)
                    {
                        // Ports 465, 587 and 993 force EnableSsl to true; any other port, such as 25,
                        // keeps the pUsaSSL_TLS given to ConfiguraServidor.
                        case 465:
                        case 587:
                        case 993:
                            mSmtp.EnableSsl = true;
                            break;
                        default:
                            mSmtp.EnableSsl = mSSL;
                            break;
                    }
                }

                // The send is synchronous, so any SMTP or network failure surfaces here as an
                // exception.
                mSmtp.Send(mMail);
                functionReturnValue = 0;
                return functionReturnValue;
            }
            catch(Exception ex)
            {
                // The caller gets the message and the stack trace joined by " - ".
                pRetornoErro = ex.Message + " - " + ex.StackTrace;
                functionReturnValue = 1;
                return functionReturnValue;
            }
            finally
            {
                // Disposing the MailMessage also disposes its attachments, which releases the
                // attached file.
                mMail.Dispose();
            }
        }

    }

}
