#!/bin/sh
# Stand-in for the BTA-60 scale's weighing program that the BTA60 driver runs (ExePath, Params
# with $message and $price). It answers as the program does, in result.txt beside itself:
# line 1 status, line 2 the message shown, line 3 the price, line 4 the weight; the weight is what
# lies on the scale, read from the file "platform" beside it.
cd "$(dirname "$0")"
if [ ! -s platform ]; then
  printf '1\nНет связи с весами\n%s\n\n' "$2" > result.txt
  exit 0
fi
printf '0\n%s\n%s\n%s\n' "$1" "$2" "$(cat platform)" > result.txt
