namespace AlnoLor
{
    /// <summary>
    /// The action of an appointments message. Its number travels in the Action attribute.
    /// </summary>
    public enum AppointmentsAction
    {
        Invalid,
        BookSlot,
        CancelSlot,
        ChangeSlotStatus,
        AppendSlot
    }
}
