def blink(pin, times):
    for _ in range(times):
        print("blink", pin)
