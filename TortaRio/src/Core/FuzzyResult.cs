/*
 * Pairs an indexed entry with its match score for ranking.
 */
using TortaRio.Services;

namespace TortaRio.Core;

public record FuzzyResult(IndexEntry Entry, int Score);
