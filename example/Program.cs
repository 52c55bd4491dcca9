/*
 * Sends one HTML e-mail from command-line arguments: it sets server, sender and recipients in that
 * order, then prints the numeric result and the error text.
 */
using System;
using CyriZo;

if (args.Length < 9)
{
    Console.WriteLine("usage: <smtp host> <port> <ssl true|false> <sender name> <sender e-mail> <password> <recipients, comma-separated> <subject> <html body> [attachment path]");
    return;
}

var mEmail = new HNovoEmail();
mEmail.ConfiguraServidor(args[0], int.Parse(args[1]), bool.Parse(args[2]));
mEmail.Remetente(args[3], args[4], args[5]);
foreach (string mDestinatario in args[6].Split(','))
    mEmail.AdicionarDestinatario(mDestinatario);
// Index 9 is the optional attachment path.
if (args.Length > 9)
    mEmail.AdicionarAnexo(args[9]);

string mErro = "";
int mRetorno = mEmail.EnviarEmailRet(args[7], args[8], ref mErro);
Console.WriteLine(mRetorno);
Console.WriteLine(mErro);
