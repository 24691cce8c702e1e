namespace EvnoVia.Engine.Devices.Sunyard
{
    /// <summary>
    /// Progress of a reader connection attempt.
    /// </summary>
    enum ReaderConnectionStatus
    {
        ReaderConnecting, ReaderConnectFailed, ReaderConnected
    }
    /// <summary>
    /// Типы платежа (Sunyard)
    /// </summary>
    enum SunyardPaymentType
    {
        /// <summary>
        /// Неизвестная операция
        /// </summary>
        Unknown,
        /// <summary>
        /// Оплата картой с магнитной полосой
        /// </summary>
        [PaymentType(0)]
        TrackCard,
        /// <summary>
        /// Оплата чиповой картой
        /// </summary>
        [PaymentType(1)]
        ChipCard,
        /// <summary>
        /// Оплата NFC-картой (бесконтактная)
        /// </summary>
        [PaymentType(2)]
        NfcCard,
        /// <summary>
        /// Таймаут отклика карты
        /// </summary>
        [PaymentType(146)]
        CardTimeout,
        /// <summary>
        /// Операция отменена
        /// </summary>
        [PaymentType(111)]
        OperationCanceled,
        /// <summary>
        /// Ошибка считывания (не распознана)
        /// </summary>
        [PaymentType(147)]
        ErrorReadingMagCard,
        /// <summary>
        /// Ошибка считывания (не распознана)
        /// </summary>
        [PaymentType(113)]
        ErrorReadingICCard
    }
}
