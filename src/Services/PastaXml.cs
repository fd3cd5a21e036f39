namespace AssinadorNFCeApi.Services
{
    // Pasta em que as rotas gravam os XMLs pedidos em CaminhoArquivoXml / CaminhoXml:
    // a variável de ambiente PASTA_XML ou, sem ela, a pasta "Xml" ao lado do executável.
    public static class PastaXml
    {
        // Devolve o caminho completo dentro da pasta (um caminho relativo é tomado a partir dela)
        public static string Resolver(string caminho)
        {
            if (string.IsNullOrEmpty(caminho)) return caminho;

            string pasta = Path.GetFullPath(Environment.GetEnvironmentVariable("PASTA_XML") ?? Path.Combine(AppContext.BaseDirectory, "Xml"));
            string completo = Path.GetFullPath(caminho, pasta);
            string relativo = Path.GetRelativePath(pasta, completo);

            if (relativo == "." || relativo == ".." || relativo.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relativo))
                throw new Exception("O caminho do XML deve ficar dentro da pasta " + pasta + ".");

            Directory.CreateDirectory(pasta);
            return completo;
        }
    }
}
