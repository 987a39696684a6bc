#!/usr/bin/env bash
# Builds the shader blobs that HPEngine embeds (HPEngine.shaders.<set>.<vert|frag>.<spv|msl>) from the
# HLSL sources beside this script: SPIR-V with glslc, MSL from it with spirv-cross (Debian's glslc and
# spirv-cross). DXIL needs dxc, which Debian does not ship: it is not built here.
set -euo pipefail
cd "$(dirname "$0")"
for set in hud world; do
  for stage in vert frag; do
    entry=$([ $stage = vert ] && echo vs_main || echo fs_main)
    glslc -x hlsl -fshader-stage=$stage -fentry-point=$entry -fauto-combined-image-sampler -O \
      -o $set.$stage.spv $set.hlsl
    spirv-cross --msl --msl-version 20100 --stage $([ $stage = vert ] && echo vert || echo frag) \
      --output $set.$stage.msl $set.$stage.spv
  done
done
