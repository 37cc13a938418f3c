using System;

namespace Galvotec.Pos.Contracts.Realtime;

// P35.B.6 — ekran mutfak tezgahını istasyon reddedildiğinde bilgilendirir.
public sealed record KitchenStationRejectedEvent(string Station, string Code, string Message, DateTimeOffset At);
