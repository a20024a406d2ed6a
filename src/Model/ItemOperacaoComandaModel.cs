/*
 * Describes one item line of a comanda operation: product, operator, sequence, quantity, total,
 * cancel flag and terminal. The constructor creates empty nested models, so those references are
 * not null by default.
 */
namespace Dravavan.TerminalConsultaServer.Model
{
    public class ItemOperacaoComandaModel
    {
        public int IdItemOperacaoComanda { get; set; }
        public ProdutoModel Produto { get; set; }
        public OperadorModel Operador { get; set; }
        public int Sequencia { get; set; }
        public decimal Quantidade { get; set; }
        public decimal ValorTotal { get; set; }
        public int Cancelado { get; set; }
        public TerminalModel Terminal { get; set; }
        public string SituacaoLabel { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays null unless a caller assigns the parent
        /// operation.
        /// </summary>
        public OperacaoComandaModel OperacaoComanda { get; set; }

        public string Mensagem { get; set; } = string.Empty;

        public ItemOperacaoComandaModel()
        {
            IdItemOperacaoComanda = 0;
            Produto = new ProdutoModel();
            Operador = new OperadorModel();
            Sequencia = 0;
            Quantidade = 0;
            ValorTotal = 0;
            Cancelado = 0;
            Terminal = new TerminalModel();
            SituacaoLabel = string.Empty;
        }
    }
}
