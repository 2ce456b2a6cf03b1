/*
 * Contract exposing events raised when a programming device is plugged in or removed.
 */
using System;

namespace FlashGordon.Services
{
    public interface IUSBService {
        event EventHandler OnConnect;
        event EventHandler OnDisconnect;
    }
}
