/*
 * Kinds of imported media and of sequence tracks, used across the core.
 */
namespace ZalreRio.Core;

public enum MediaKind { Video, Audio, Image }

public enum TrackKind { Video, Audio }
