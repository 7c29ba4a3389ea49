#!/usr/bin/env python3
"""Writes the tiny example model for Lorralor.Deep: model.onnx and model.onnx.json beside this script.

The graph takes "spectrogram" float [1,1,T,F] and gives "log_probs" float [1,T,C]: Squeeze the channel axis,
MatMul by a fixed [F,C] weight, LogSoftmax over the classes. Class 0 gathers the lower half of the band, class 1
the upper half, class 2 (the blank) a small constant. The ONNX protobuf is written directly (standard library only).
"""
import json
import os
import struct

HERE = os.path.dirname(os.path.abspath(__file__))
BINS, CLASSES = 65, 3          # 200..1000 Hz at 12.5 Hz a bin
META = {"chars": ["L", "H"], "blank_index": 2, "num_classes": CLASSES, "sample_rate": 3200, "fft_length": 256,
        "hop_length": 48, "spectrogram_min_freq_hz": 200.0, "spectrogram_max_freq_hz": 1000.0,
        "spectrogram_frequency_bins": BINS, "onnx_input_name": "spectrogram", "onnx_output_name": "log_probs"}


def varint(n):
    out = b""
    while True:
        b, n = n & 0x7F, n >> 7
        out += bytes([b | (0x80 if n else 0)])
        if not n:
            return out


def field(num, value):
    """One protobuf field: an int as a varint, bytes/str/list-of-fields as length-delimited."""
    if isinstance(value, int):
        return varint(num << 3) + varint(value)
    if isinstance(value, str):
        value = value.encode()
    return varint(num << 3 | 2) + varint(len(value)) + value


def value_info(name, dims):
    shape = b"".join(field(1, field(2, d) if isinstance(d, str) else field(1, d)) for d in dims)
    return field(1, name) + field(2, field(1, field(1, 1) + field(2, shape)))   # elem_type 1 = FLOAT


def node(op, inputs, outputs, *attributes):
    return (b"".join(field(1, i) for i in inputs) + b"".join(field(2, o) for o in outputs)
            + field(4, op) + b"".join(field(5, a) for a in attributes))


def weight():
    rows = []
    for b in range(BINS):
        low = 1.0 if b < BINS // 2 else 0.0
        rows += [low, 1.0 - low, 0.05]
    raw = struct.pack("<%df" % len(rows), *rows)
    return field(1, BINS) + field(1, CLASSES) + field(2, 1) + field(8, "weight") + field(9, raw)


graph = (field(1, node("Squeeze", ["spectrogram"], ["frames"], field(1, "axes") + field(8, 1) + field(20, 7)))
         + field(1, node("MatMul", ["frames", "weight"], ["scores"]))
         + field(1, node("LogSoftmax", ["scores"], ["log_probs"], field(1, "axis") + field(3, 2) + field(20, 2)))
         + field(2, "lorralor-example") + field(5, weight())
         + field(11, value_info("spectrogram", [1, 1, "T", BINS]))
         + field(12, value_info("log_probs", [1, "T", CLASSES])))
model = field(1, 6) + field(2, "make_model.py") + field(7, graph) + field(8, field(2, 11))   # IR 6, opset 11

with open(os.path.join(HERE, "model.onnx"), "wb") as f:
    f.write(model)
with open(os.path.join(HERE, "model.onnx.json"), "w") as f:
    json.dump(META, f, indent=1)
