/*
 * Result record pairing a nullable DxccEntity with a separate Found flag.
 */
namespace HamCommandCenter.Core;

public sealed record DxccMatch(
    DxccEntity? Entity,
    bool Found);
