namespace CyriZo
{
    /// <summary>
    /// Declares EnviarEmail with a ref error string. HNovoEmail implements it through the same send
    /// as its EnviarEmailRet.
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
