// Stand-ins for what the reporter reaches over the network:
// - the service's /sts endpoint on 127.0.0.1:5080, which issues fresh temporary credentials
//   for the event stream;
// - Amazon Kinesis, served by the npm package kinesalite on 127.0.0.1:4567, with one stream
//   (one shard) for the events.
const http = require('http')
const crypto = require('crypto')
const kinesalite = require('kinesalite')

const KINESIS = 'http://127.0.0.1:4567'
const STREAM = 'retention-events'

async function kinesis(operation, body) {
  const res = await fetch(KINESIS, {
    method: 'POST',
    body: JSON.stringify(body),
    headers: {
      'Content-Type': 'application/x-amz-json-1.1',
      'X-Amz-Target': 'Kinesis_20131202.' + operation,
      'X-Amz-Date': new Date().toISOString(),
      // kinesalite checks that the parts are there, not the signature
      Authorization: 'AWS4-HMAC-SHA256 Credential=stub/us-east-1/kinesis/aws4_request, SignedHeaders=host, Signature=stub',
    },
  })
  const text = await res.text()
  if (!res.ok) throw new Error(operation + ': ' + text)
  return text ? JSON.parse(text) : {}
}

const random = bytes => crypto.randomBytes(bytes).toString('hex')

kinesalite({createStreamMs: 0}).listen(4567, '127.0.0.1', async () => {
  await kinesis('CreateStream', {StreamName: STREAM, ShardCount: 1})
  const arn = (await kinesis('DescribeStream', {StreamName: STREAM})).StreamDescription.StreamARN

  http.createServer((req, res) => {
    if (req.method != 'GET' || req.url != '/sts') {
      res.statusCode = 404
      return res.end()
    }
    res.setHeader('Content-Type', 'application/json')
    res.end(JSON.stringify({data: {ip: req.socket.remoteAddress, arn, token: {
      AccessKeyId: 'ASIA' + random(8).toUpperCase(),
      SecretAccessKey: random(20),
      SessionToken: random(32),
      Expiration: new Date(Date.now() + 3600 * 1000).toISOString(),
    }}}))
  }).listen(5080, '127.0.0.1', () => console.log('stand-ins ready, stream ' + arn))
})
