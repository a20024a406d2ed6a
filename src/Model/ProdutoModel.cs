/*
 * Holds a product's id, code, name, sale price, scale flag, unit abbreviation and EAN code. The
 * constructor repeats the property initializers and also sets CodigoEan, the only property without
 * one, to empty.
 */
namespace Dravavan.TerminalConsultaServer.Model
{
    public class ProdutoModel
    {
        public int IdProduto { get; set; }
        public string CodigoProduto { get; set; } = string.Empty;
        public string NomeProduto { get; set; } = string.Empty;
        public decimal PrecoVenda { get; set; } = 0;
        public int ProdutoBalanca { get; set; } = 0;
        public string SiglaUnidadeMedida { get; set; } = string.Empty;

        public string CodigoEan { get; set; }

        public ProdutoModel()
        {
            IdProduto = 0;
            CodigoProduto = "";
            NomeProduto = "";
            PrecoVenda = 0;
            ProdutoBalanca = 0;
            SiglaUnidadeMedida = string.Empty;
            CodigoEan = string.Empty;
        }
    }
}
