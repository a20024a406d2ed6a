namespace Dravavan.TerminalConsultaServer.Bus
{
    /// <summary>
    /// Commands for the terminal's 2x16 display and its scale, as ANSI/VT100 sequences, so that a
    /// VT100 terminal program in raw TCP mode can stand in for a microterminal. Each returns the
    /// text that RotinasMicroterminal.ServerSend writes to the terminal.
    /// </summary>
    public class FuncoesMicroterminal
    {
        private const string ESC = "\x1B";

        /// <summary>
        /// Clears the display and puts the cursor on line 1, column 1.
        /// </summary>
        public string ApagaTela()
        {
            return ESC + "[2J" + ESC + "[H";
        }

        /// <summary>
        /// Moves the cursor to line LL, column CC, each written with two digits: (2, 1) gives ESC [02;01H.
        /// </summary>
        public string PosicionaCursorLLCC(int linha, int coluna)
        {
            return string.Format(ESC + "[{0:00};{1:00}H", linha, coluna);
        }

        /// <summary>
        /// Passes ENQ to the scale on the terminal's serial port through the VT100 printer
        /// pass-through (ESC [5i ... ESC [4i). The scale answers STX, five digits of grams, ETX.
        /// </summary>
        public string EnviaComandoBalanca()
        {
            return ESC + "[5i" + "\x05" + ESC + "[4i";
        }
    }
}
