namespace CyriZo
{
    /// <summary>
    /// Declares EnviarEmail with a ref error string. HNovoEmail does not list this interface, and
    /// its three-parameter method is named EnviarEmailRet.
    /// </summary>
    public interface IHNovoEmail
    {
        string CustomID { get; set; }
        void ConfiguraServidor(string pSMTP, int pPorta, bool pUsaSSL_TLS);
        void Remetente(string pRemetenteNome, string pRemetenteEmail, string pSenha);
        void AdicionarDestinatario(string pDestinatarioEmail);
        void RemoverDestinatario(string pDestinatarioEmail);
        void RemoverTodosDestinatarios();
        void AdicionarAnexo(string pCaminhoCompleto);
        int EnviarEmail(string pAssunto, string pMensagem, ref string pRetornoErro);
    }
}
