#!/bin/bash
# Starts the RabbitMQ broker if it is not running and waits until it answers, for about a minute
# at most. The tests (test.sh) and the site (start.sh) need it.
rabbitmqctl status >/dev/null 2>&1 && exit 0
rabbitmq-server -detached
SECONDS=0
while [ $SECONDS -lt 60 ]; do
  rabbitmqctl status >/dev/null 2>&1 && exit 0
  sleep 1
done
echo "The RabbitMQ broker did not answer 'rabbitmqctl status' within a minute." >&2
exit 1
