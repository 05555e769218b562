import lib.util as util

print("hello from the board")
util.blink(2, 3)
print("error: sensor not found")
