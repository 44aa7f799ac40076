// A PAC file for the library example: the product's own server through a proxy, every other host direct.
function FindProxyForURL(url, host) {
    if (host == "www.timeclock.example")
        return "PROXY proxy.example:8080";
    return "DIRECT";
}
