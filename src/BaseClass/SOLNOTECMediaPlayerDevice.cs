/*
 * Base of a media player: the transport actions it offers, its play state and what it plays.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECMediaPlayerDevice : SOLNOTECBaseDevice
    {
        public bool hasPlay { get; set; }
        public bool hasPause { get; set; }
        public bool hasStop { get; set; }
        public bool hasNext { get; set; }
        public bool hasPrevious { get; set; }
        public bool canControl { get; set; }
        public DateTime lastSeen { get; set; }
        public SOLNOTECMediaPlayerState state { get; set; }
        public SOLNOTECMediaKind kind { get; set; }
        public string title { get; set; } = string.Empty;
        /// <summary>The artist or show of what plays.</summary>
        public string show { get; set; } = string.Empty;
        public string album { get; set; } = string.Empty;

        public abstract void setPlay();
        public abstract void setPause();
        public abstract void setStop();
        public abstract void setNext();
        public abstract void setPrevious();
    }
}
