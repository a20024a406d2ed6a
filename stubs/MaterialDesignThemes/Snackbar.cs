// Stand-in for MaterialDesignThemes: a bar that shows the messages of its queue, one at a time, for a few seconds each.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public class SnackbarMessageQueue
    {
        private readonly Queue<object> mensagens = new Queue<object>();
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

        /// <summary>
        /// Raised with the message to show, or with null when there is none left.
        /// </summary>
        internal event Action<object> MensagemAtual;

        public SnackbarMessageQueue()
        {
            timer.Tick += (sender, e) => Proxima();
        }

        /// <summary>
        /// A null message is queued here and shows nothing, where the library's Enqueue throws on
        /// null.
        /// </summary>
        public void Enqueue(object message)
        {
            mensagens.Enqueue(message);
            if (!timer.IsEnabled)
                Proxima();
        }

        private void Proxima()
        {
            timer.Stop();
            object mensagem = mensagens.Count > 0 ? mensagens.Dequeue() : null;
            MensagemAtual?.Invoke(mensagem);
            if (mensagem != null)
                timer.Start();
        }
    }

    /// <summary>
    /// {materialDesign:MessageQueue} gives a new queue.
    /// </summary>
    public class MessageQueueExtension : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new SnackbarMessageQueue();
        }
    }

    /// <summary>
    /// Shows and hides at once, without the library's slide.
    /// </summary>
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) => ((Snackbar)d).TrocarFila((SnackbarMessageQueue)e.OldValue, (SnackbarMessageQueue)e.NewValue)));

        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(Snackbar),
            new PropertyMetadata(false, (d, e) => ((Snackbar)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public Snackbar()
        {
            Visibility = Visibility.Collapsed;
        }

        public SnackbarMessageQueue MessageQueue
        {
            get { return (SnackbarMessageQueue)GetValue(MessageQueueProperty); }
            set { SetValue(MessageQueueProperty, value); }
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        private void TrocarFila(SnackbarMessageQueue anterior, SnackbarMessageQueue nova)
        {
            if (anterior != null)
                anterior.MensagemAtual -= Mostrar;
            if (nova != null)
                nova.MensagemAtual += Mostrar;
        }

        private void Mostrar(object mensagem)
        {
            Content = mensagem;
            IsActive = mensagem != null;
        }
    }
}
