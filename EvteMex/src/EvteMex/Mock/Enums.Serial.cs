namespace EvteMex.Mock
{
    // Cosi' c'e' compatibilita' con il codice esistente e non serve cambiare nulla

    public enum Parity
    {
        None,
        Odd,
        Even,
        Mark,
        Space,
    }
    public enum Handshake
    {
        None,
        XOnXOff,
        RequestToSend,
        RequestToSendXOnXOff,
    }

    public enum StopBits
    {
        None,
        One,
        Two,
        OnePointFive,
    }
}
