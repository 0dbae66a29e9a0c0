#!/usr/bin/env node
// 测试用替身（stand-in），不是卖家的授权服务，也不是真的购买页：
// 程序的授权服务和购买页都在程序之外，地址取设置项 licenseServer。本脚本只用 node 自带的 http 模块，
// 在 127.0.0.1 上听命令行给的端口（node server.js <端口>）：
//   GET  /buy       一张写明「替身」的购买页；
//   POST /activate  一律拒绝（403，正文是拒绝原因），所以任何兑换码都激活不了。
// 听上以后往 stdout 写一行 "listening <端口>"。
const http = require("http");

const port = Number(process.argv[2]);
const server = http.createServer((req, res) => {
    if (req.method === "GET" && req.url === "/buy") {
        res.writeHead(200, { "Content-Type": "text/html; charset=utf-8" });
        res.end("<!doctype html><meta charset=\"utf-8\"><title>购买页（替身）</title>" +
            "<p>这是测试用的替身购买页，不是卖家的购买页面，这里买不到授权。</p>");
        return;
    }
    if (req.method === "POST" && req.url === "/activate") {
        req.resume();
        req.on("end", () => {
            res.writeHead(403, { "Content-Type": "text/plain; charset=utf-8" });
            res.end("兑换码无效（替身授权服务，一律拒绝）。");
        });
        return;
    }
    res.writeHead(404, { "Content-Type": "text/plain; charset=utf-8" });
    res.end("not found");
});
server.listen(port, "127.0.0.1", () => console.log("listening " + server.address().port));
