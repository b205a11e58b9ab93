namespace GarbeNia.Models
{
    /// <summary>
    /// Standard-Konfig beim ersten Start: der Drucker landet in "Drucker" wie in Konfig
    /// </summary>
    public class SelectedPrinter<T>
    {
        public T Drucker { get; set; }

        public SelectedPrinter(T drucker)
        {
            Drucker = drucker;
        }
    }
}
