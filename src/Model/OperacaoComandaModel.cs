/*
 * Describes one comanda operation: its comanda, situation code, opening and last-change operators,
 * timestamps, total, and the list of item lines. The main window lists these and fills
 * ListaItenComanda only when a row's items are requested.
 */
using System;
using System.Collections.Generic;

namespace Dravavan.TerminalConsultaServer.Model
{
    public class OperacaoComandaModel
    {
        public int IdOperacaoComanda { get; set; }
        public ComandaModel Comanda { get; set; }
        public int Situacao { get; set; }
        public int QuantidadeItem { get; set; }
        public OperadorModel OperadorAbertura { get; set; }
        public DateTime DataHoraAbertura { get; set; }
        public decimal ValorTotal { get; set; }
        public TerminalModel Terminal { get; set; }
        public DateTime DataHoraUltimaAlteracao { get; set; }
        public OperadorModel OperadorUltimaAlteracao { get; set; }
        public DateTime DataHoraFechamento { get; set; }

        public List<ItemOperacaoComandaModel> ListaItenComanda { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        public string Mensagem { get; set; }

        public OperacaoComandaModel()
        {
            IdOperacaoComanda = 0;
            Comanda = new ComandaModel();
            // Defaults to -1, outside the situation values a caller would set.
            Situacao = -1;
            QuantidadeItem = 0;
            OperadorAbertura = new OperadorModel();
            // Each date starts at construction time, not DateTime.MinValue, so a date that was
            // never set reads as the moment the object was built.
            DataHoraAbertura = DateTime.Now;
            ValorTotal = 0;
            Terminal = new TerminalModel();
            DataHoraUltimaAlteracao = DateTime.Now;
            OperadorUltimaAlteracao = new OperadorModel();
            DataHoraFechamento = DateTime.Now;
            ListaItenComanda = new List<ItemOperacaoComandaModel>();
        }
    }
}
